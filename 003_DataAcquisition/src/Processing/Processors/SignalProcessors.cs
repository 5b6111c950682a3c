/*
 * Provides ISignalProcessor stages over SignalData blocks: trapezoidal integration, first and
 * second finite differences, pointwise absolute value, square, square root and dB conversion, a
 * moving average, and block statistics repeated over the block. The integration, derivative and
 * moving-average stages implement IStatefulProcessor and carry their last samples or window from
 * one Process call to the next. Consecutive blocks therefore join as one stream until Reset clears
 * that state. Each stage except the statistics ones returns null or empty input unchanged, and all
 * build output with WithProcessedSamples under their own label.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using DataAcquisition.Models;
using DataAcquisition.Processing.Core;

namespace DataAcquisition.Processing.Processors
{
    /// <summary>
    /// 积分处理器（有状态）
    /// </summary>
    public class IntegrationProcessor : ISignalProcessor, IStatefulProcessor
    {
        /// <summary>
        /// True once a block has been processed; lets the next block continue the running integral
        /// instead of restarting at zero.
        /// </summary>
        private bool _hasLastSample;
        private double _lastSample;
        private double _lastIntegral;

        public string Name => "Integration";

        public SignalData Process(SignalData input)
        {
            if (input == null || input.Length == 0)
                return input;

            double[] result = new double[input.Length];
            double dt = 1.0 / input.SampleRate;

            if (_hasLastSample)
            {
                // Trapezoid between the previous block's last sample and this block's first, added
                // to the previous total so blocks join without a seam. Example: total 2.0, last
                // sample 1.0, first sample 3.0, dt 0.001 gives 2.0 + 4·0.001/2 = 2.002.
                result[0] = _lastIntegral + (_lastSample + input.Samples[0]) * dt / 2;
            }
            else
            {
                // The first sample of a stream, or the first after Reset, starts the integral at
                // zero.
                result[0] = 0;
            }

            for (int i = 1; i < input.Length; i++)
            {
                result[i] = result[i - 1] + (input.Samples[i - 1] + input.Samples[i]) * dt / 2;
            }

            // 保存最后状态
            _lastSample = input.Samples[input.Length - 1];
            // The last output and last input seed the next block's first trapezoid.
            _lastIntegral = result[input.Length - 1];
            _hasLastSample = true;

            return input.WithProcessedSamples(result, "Integration");
        }

        public void Reset()
        {
            _hasLastSample = false;
            _lastSample = 0;
            _lastIntegral = 0;
        }
    }

    /// <summary>
    /// 微分处理器（有状态）- 中心差分法
    /// </summary>
    public class DerivativeProcessor : ISignalProcessor, IStatefulProcessor
    {
        /// <summary>
        /// Marks that _lastSample holds a sample from an earlier block, which sample 0 then uses as
        /// its left neighbour.
        /// </summary>
        private bool _hasLastSamples;
        private double _lastSample;
        private double _secondLastSample;

        public string Name => "Derivative";

        public SignalData Process(SignalData input)
        {
            if (input == null || input.Length == 0)
                return input;

            double[] result = new double[input.Length];
            double dt = 1.0 / input.SampleRate;
            // Central differences span two sample steps, hence 2·dt.
            double dt2 = 2 * dt;

            int startIdx = 0;

            if (_hasLastSamples)
            {
                if (input.Length >= 1)
                {
                    // With no future sample yet, sample 0 uses a backward difference from the
                    // previous block's last sample.
                    result[0] = (input.Samples[0] - _lastSample) / dt;
                    startIdx = 1;
                }

                if (input.Length >= 2)
                {
                    // For sample 0 the left neighbour is the previous block's last sample. This is
                    // only reached when the current block has at least two samples.
                    result[0] = (input.Samples[1] - _lastSample) / dt2;
                    startIdx = 1;
                }
            }
            else if (input.Length >= 2)
            {
                // 使用前向差分
                result[0] = (input.Samples[1] - input.Samples[0]) / dt;
                startIdx = 1;
            }

            // 中心差分
            for (int i = startIdx; i < input.Length - 1; i++)
            {
                // Central difference around i; e.g. samples 1, 4, 9 at 1000 Hz give (9 − 1)/0.002
                // = 4000 at the middle. The loop starts at 1 whenever it runs at all, so i − 1
                // stays inside this block.
                result[i] = (input.Samples[i + 1] - input.Samples[i - 1]) / dt2;
            }

            // 最后一个样本使用后向差分
            if (input.Length >= 2)
            {
                // The last sample has no right neighbour within the block, so it takes a backward
                // difference.
                result[input.Length - 1] = (input.Samples[input.Length - 1] -
                                             input.Samples[input.Length - 2]) / dt;
            }

            // 保存状态
            if (input.Length >= 2)
            {
                _secondLastSample = input.Samples[input.Length - 2];
                _lastSample = input.Samples[input.Length - 1];
            }
            else if (input.Length == 1)
            {
                // A one-sample block shifts the stored pair by one, so both fields still hold the
                // two most recent samples of the stream.
                _secondLastSample = _lastSample;
                _lastSample = input.Samples[0];
            }
            _hasLastSamples = true;

            return input.WithProcessedSamples(result, "Derivative");
        }

        public void Reset()
        {
            _hasLastSamples = false;
            _lastSample = 0;
            _secondLastSample = 0;
        }
    }

    /// <summary>
    /// 二阶微分处理器（有状态）
    /// </summary>
    public class SecondDerivativeProcessor : ISignalProcessor, IStatefulProcessor
    {
        private bool _hasLastSamples;
        private double _lastSample;
        private double _secondLastSample;

        public string Name => "SecondDerivative";

        public SignalData Process(SignalData input)
        {
            if (input == null || input.Length == 0)
                return input;

            double[] result = new double[input.Length];
            double dt = 1.0 / input.SampleRate;
            // Second differences divide by dt squared; at 1000 Hz that is 1e-6.
            double dt2 = dt * dt;

            int startIdx = 0;

            if (_hasLastSamples)
            {
                if (input.Length >= 1)
                {
                    // For a one-sample block with history, the two stored samples from earlier
                    // blocks serve as the left neighbours.
                    result[0] = (input.Samples[0] - 2 * _lastSample + _secondLastSample) / dt2;
                    startIdx = 1;
                }

                if (input.Length >= 2)
                {
                    // With two or more samples, sample 0 is centred on itself instead, with the
                    // previous block's last sample on the left and sample 1 on the right,
                    // replacing the value above.
                    result[0] = (input.Samples[1] - 2 * input.Samples[0] + _lastSample) / dt2;
                    startIdx = 1;
                }
            }
            else if (input.Length >= 3)
            {
                // Without history, the first full second difference (samples 0 to 2) is copied to
                // samples 0 and 1; blocks of one or two samples keep zeros here.
                result[0] = (input.Samples[2] - 2 * input.Samples[1] + input.Samples[0]) / dt2;
                result[1] = result[0];
                startIdx = 2;
            }

            // 中心二阶差分
            for (int i = Math.Max(startIdx, 1); i < input.Length - 1; i++)
            {
                // Central second difference; e.g. samples 1, 4, 9 give (9 − 8 + 1)/dt² = 2/dt².
                // Math.Max(startIdx, 1) keeps i − 1 from reaching −1 when startIdx is 0.
                result[i] = (input.Samples[i + 1] - 2 * input.Samples[i] + input.Samples[i - 1]) / dt2;
            }

            // 最后一个样本
            if (input.Length >= 2)
            {
                // The last sample has no right neighbour, so it repeats its left neighbour's
                // value.
                result[input.Length - 1] = result[input.Length - 2];
            }

            // 保存状态
            if (input.Length >= 2)
            {
                _secondLastSample = input.Samples[input.Length - 2];
                _lastSample = input.Samples[input.Length - 1];
            }
            else if (input.Length == 1)
            {
                _secondLastSample = _lastSample;
                _lastSample = input.Samples[0];
            }
            _hasLastSamples = true;

            return input.WithProcessedSamples(result, "SecondDerivative");
        }

        public void Reset()
        {
            _hasLastSamples = false;
            _lastSample = 0;
            _secondLastSample = 0;
        }
    }

    /// <summary>
    /// 绝对值处理器
    /// </summary>
    public class AbsoluteValueProcessor : ISignalProcessor
    {
        public string Name => "Absolute";

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public SignalData Process(SignalData input)
        {
            if (input == null || input.Length == 0)
                return input;

            double[] result = new double[input.Length];

            for (int i = 0; i < input.Length; i++)
            {
                result[i] = Math.Abs(input.Samples[i]);
            }

            return input.WithProcessedSamples(result, "Absolute");
        }
    }

    /// <summary>
    /// 平方处理器
    /// </summary>
    public class SquareProcessor : ISignalProcessor
    {
        public string Name => "Square";

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public SignalData Process(SignalData input)
        {
            if (input == null || input.Length == 0)
                return input;

            double[] result = new double[input.Length];

            for (int i = 0; i < input.Length; i++)
            {
                double val = input.Samples[i];
                result[i] = val * val;
            }

            return input.WithProcessedSamples(result, "Square");
        }
    }

    /// <summary>
    /// 平方根处理器
    /// </summary>
    public class SquareRootProcessor : ISignalProcessor
    {
        public string Name => "SquareRoot";

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public SignalData Process(SignalData input)
        {
            if (input == null || input.Length == 0)
                return input;

            double[] result = new double[input.Length];

            for (int i = 0; i < input.Length; i++)
            {
                // Negative inputs take the root of their magnitude rather than producing NaN; e.g.
                // −4 gives 2.
                result[i] = Math.Sqrt(Math.Abs(input.Samples[i]));
            }

            return input.WithProcessedSamples(result, "SquareRoot");
        }
    }

    /// <summary>
    /// 对数处理器（20*log10）
    /// </summary>
    public class LogarithmProcessor : ISignalProcessor
    {
        private readonly double _reference;
        private readonly double _minValue;

        public string Name => $"Log(ref={_reference})";

        public LogarithmProcessor(double reference = 1.0, double minDb = -120.0)
        {
            // A zero or negative reference falls back to 1.0 so the ratio below stays defined.
            _reference = reference > 0 ? reference : 1.0;
            // Floor amplitude matching minDb; the default −120 dB with reference 1 gives 1e-6.
            _minValue = Math.Pow(10, minDb / 20) * _reference;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public SignalData Process(SignalData input)
        {
            if (input == null || input.Length == 0)
                return input;

            double[] result = new double[input.Length];

            for (int i = 0; i < input.Length; i++)
            {
                double val = Math.Abs(input.Samples[i]);
                // Clamping to the floor keeps zero out of Log10, so no output falls below minDb;
                // an input of 0 yields −120 dB by default.
                if (val < _minValue)
                    val = _minValue;

                result[i] = 20 * Math.Log10(val / _reference);
            }

            return input.WithProcessedSamples(result, "Log_dB");
        }
    }

    /// <summary>
    /// 滑动平均处理器（有状态）
    /// </summary>
    public class MovingAverageProcessor : ISignalProcessor, IStatefulProcessor
    {
        private readonly int _windowSize;
        /// <summary>
        /// Ring buffer of the latest samples, kept across blocks; _windowIndex is the next slot to
        /// overwrite and _windowSum the total of all slots.
        /// </summary>
        private readonly double[] _window;
        private int _windowIndex;
        private double _windowSum;
        private bool _windowFilled;

        public string Name => $"MovingAvg(size={_windowSize})";

        public MovingAverageProcessor(int windowSize = 10)
        {
            // A zero or negative size falls back to 10 so the modulo below never divides by zero.
            _windowSize = windowSize > 0 ? windowSize : 10;
            _window = new double[_windowSize];
        }

        public SignalData Process(SignalData input)
        {
            if (input == null || input.Length == 0)
                return input;

            double[] result = new double[input.Length];

            for (int i = 0; i < input.Length; i++)
            {
                // The slot about to be overwritten is subtracted first; unfilled slots still hold
                // zero, so the running sum always equals the buffer contents.
                double currentValue = input.Samples[i];

                // 更新滑动窗口
                _windowSum -= _window[_windowIndex];
                _window[_windowIndex] = currentValue;
                _windowSum += currentValue;

                _windowIndex = (_windowIndex + 1) % _windowSize;
                // The index wraps to 0 exactly when the buffer has been filled once; the flag then
                // stays set until Reset.
                if (!_windowFilled && _windowIndex == 0)
                    _windowFilled = true;

                // Before the buffer fills, only the samples seen so far are averaged; e.g. window
                // 4 after values 2 and 6 gives sum 8 over count 2, which is 4.
                int count = _windowFilled ? _windowSize :
                           (_windowIndex == 0 ? _windowSize : _windowIndex);
                result[i] = _windowSum / count;
            }

            return input.WithProcessedSamples(result, "MovingAvg");
        }

        public void Reset()
        {
            // The buffer must be zeroed too, since old slot values would otherwise be subtracted
            // from the fresh sum.
            Array.Clear(_window, 0, _windowSize);
            _windowIndex = 0;
            _windowSum = 0;
            _windowFilled = false;
        }
    }

    /// <summary>
    /// 统计特征处理器（均值）
    /// </summary>
    public class MeanProcessor : ISignalProcessor
    {
        public string Name => "Mean";

        public SignalData Process(SignalData input)
        {
            // Input must be non-null with at least one sample, since LINQ Average throws on an
            // empty sequence; the mean is repeated to keep the block length.
            var result = Enumerable.Repeat(input.Samples.Average(), input.Length).ToArray();
            return input.WithProcessedSamples(result, Name);
        }
    }

    /// <summary>
    /// 统计特征处理器（RMS）
    /// </summary>
    public class RMSProcessor : ISignalProcessor
    {
        public string Name => "RMS";

        public SignalData Process(SignalData input)
        {
            // Root of the mean square; e.g. samples 3 and −3 give 3 for every output sample.
            var result = Enumerable.Repeat(Math.Sqrt(input.Samples.Average(x => x * x)), input.Length).ToArray();
            return input.WithProcessedSamples(result, Name);
        }
    }

    /// <summary>
    /// 统计特征处理器（最大值）
    /// </summary>
    public class MaxProcessor : ISignalProcessor
    {
        public string Name => "Max";

        public SignalData Process(SignalData input)
        {
            // Max throws on an empty sequence, so this stage needs at least one sample, like
            // MeanProcessor.
            var result = Enumerable.Repeat(input.Samples.Max(), input.Length).ToArray();
            return input.WithProcessedSamples(result, Name);
        }
    }

    /// <summary>
    /// 统计特征处理器（最小值）
    /// </summary>
    public class MinProcessor : ISignalProcessor
    { 
        public string Name => "Min";

        public SignalData Process(SignalData input)
        {
            var result = Enumerable.Repeat(input.Samples.Min(), input.Length).ToArray();
            return input.WithProcessedSamples(result, Name);
        }
    }

    /// <summary>
    /// 峰峰值
    /// </summary>
    public class PeakToPeakProcessor : ISignalProcessor
    {
        public string Name => "Peak-to-Peak";

        public SignalData Process(SignalData input)
        {
            var max = input.Samples.Max();
            var min = input.Samples.Min();
            // Both extremes come from the same block, so the result is never negative; e.g. 5 and
            // −2 give 7.
            var result = Enumerable.Repeat(max - min, input.Length).ToArray();
            return input.WithProcessedSamples(result, Name);
        }
    }
}
