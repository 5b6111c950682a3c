/*
 * Exposes keyphasor-based speed, frequency and balance-angle calculations from a
 * VirtualSignalCalculator as ISignalProcessor stages. Each processor registers its channel with
 * the calculator on first use, wraps the incoming SignalData as a SignalSegment, asks the
 * calculator for a result and returns it through WithProcessedSamples under its own label. The
 * frequency and speed processors spread one scalar over every sample of the block. The
 * balance-angle and instantaneous-RPM processors pass the calculator's sample array through, or
 * zeros when it is empty. Registration state belongs to each processor instance, while the
 * calculator is passed in from outside.
 */
using System;
using DataAcquisition.Models;
using DataAcquisition.Processing.Core;

namespace DataAcquisition.Processing.Processors
{
    /// <summary>
    /// 频率计算处理器
    /// </summary>
    public class FrequencyProcessor : ISignalProcessor
    {
        private readonly VirtualSignalCalculator _calculator;
        private readonly string _channelName;
        private readonly double _threshold;
        /// <summary>
        /// Set after the first Process call so RegisterKeyphasor runs once per instance rather than
        /// once per block.
        /// </summary>
        private bool _isKeyphasorRegistered;

        public string Name => $"Frequency(channel={_channelName}, threshold={_threshold})";

        public FrequencyProcessor(
            VirtualSignalCalculator calculator,
            string channelName,
            double threshold)
        {
            // Both references are required; the threshold is taken as given, without a range
            // check.
            _calculator = calculator ?? throw new ArgumentNullException(nameof(calculator));
            _channelName = channelName ?? throw new ArgumentNullException(nameof(channelName));
            _threshold = threshold;
        }

        public SignalData Process(SignalData input)
        {
            if (!_isKeyphasorRegistered)
            {
                // Registers this channel as a rising-edge keyphasor with the constructor's
                // threshold and a fixed 0.1 argument, before the first frequency request for it.
                _calculator.RegisterKeyphasor(_channelName, _threshold, 0.1, "Rising");
                _isKeyphasorRegistered = true;
            }

            // The calculator works on SignalSegment, so the block's samples, timestamps and rate
            // are handed over together as one segment.
            var segment = new DataAcquisition.DataStructures.SignalSegment(
                input.Samples,
                input.Timestamps,
                input.SampleRate);

            var frequency = _calculator.CalculateFrequency(_channelName, segment);

            // One frequency per block is repeated across every sample so the output keeps the
            // input's length; e.g. 12.5 Hz over 4 samples gives [12.5, 12.5, 12.5, 12.5].
            var frequenceData = new double[input.Length];
            for (int i = 0; i < input.Length; i++)
                frequenceData[i] = frequency;

            return input.WithProcessedSamples(frequenceData, "Frequency");
        }
    }
    /// <summary>
    /// 转速计算处理器
    /// </summary>
    public class SpeedProcessor : ISignalProcessor
    {
        private readonly VirtualSignalCalculator _calculator;
        private readonly string _channelName;
        private readonly double _threshold;
        /// <summary>
        /// The registration flag works as in FrequencyProcessor.
        /// </summary>
        private bool _isKeyphasorRegistered;

        public string Name => $"Speed(channel={_channelName}, threshold={_threshold})";

        public SpeedProcessor(
            VirtualSignalCalculator calculator,
            string channelName,
            double threshold)
        {
            _calculator = calculator ?? throw new ArgumentNullException(nameof(calculator));
            _channelName = channelName ?? throw new ArgumentNullException(nameof(channelName));
            _threshold = threshold;
        }

        public SignalData Process(SignalData input)
        {
            if (!_isKeyphasorRegistered)
            {
                _calculator.RegisterKeyphasor(_channelName, _threshold, 0.1, "Rising");
                _isKeyphasorRegistered = true;
            }

            var segment = new DataAcquisition.DataStructures.SignalSegment(
                input.Samples,
                input.Timestamps,
                input.SampleRate);

            // One RPM value per block, repeated into every sample below as in the frequency case.
            var rpm = _calculator.CalculateRPM(_channelName, segment);

            var speedData = new double[input.Length];
            for (int i = 0; i < input.Length; i++)
                speedData[i] = rpm;

            return input.WithProcessedSamples(speedData, "Speed");
        }
    }
    /// <summary>
    /// 相对平衡角度计算处理器
    /// </summary>
    public class BalanceAngleProcessor : ISignalProcessor
    {
        private readonly VirtualSignalCalculator _calculator;
        private readonly string _keyphasorChannel;
        private readonly double _keyphasorThreshold;
        /// <summary>
        /// Shared by ProcessKeyphasorSegment and Process through EnsureKeyphasorRegistered, so
        /// whichever runs first performs the registration.
        /// </summary>
        private bool _isKeyphasorRegistered;

        public string Name => $"BalanceAngle(keyphasor={_keyphasorChannel})";

        public BalanceAngleProcessor(
            VirtualSignalCalculator calculator,
            string keyphasorChannel,
            double keyphasorThreshold)
        {
            _calculator = calculator ?? throw new ArgumentNullException(nameof(calculator));
            _keyphasorChannel = keyphasorChannel ?? throw new ArgumentNullException(nameof(keyphasorChannel));
            _keyphasorThreshold = keyphasorThreshold;
        }

        /// <summary>
        /// Public so callers can register before feeding any data; calls after the first do
        /// nothing.
        /// </summary>
        public void EnsureKeyphasorRegistered()
        {
            if (!_isKeyphasorRegistered)
            {
                _calculator.RegisterKeyphasor(_keyphasorChannel, _keyphasorThreshold, 0.1, "Rising");
                _isKeyphasorRegistered = true;
            }
        }

        /// <summary>
        /// Feeds the keyphasor channel's own data to the calculator under the same channel name
        /// that Process later passes to CalculateBalanceAngle; the measured signal itself goes
        /// through Process.
        /// </summary>
        public void ProcessKeyphasorSegment(DataAcquisition.DataStructures.SignalSegment keyphasorSegment)
        {
            EnsureKeyphasorRegistered();
            _calculator.ProcessKeyphasorSegment(_keyphasorChannel, keyphasorSegment);
        }

        public SignalData Process(SignalData input)
        {
            EnsureKeyphasorRegistered();

            var segment = new DataAcquisition.DataStructures.SignalSegment(
                input.Samples,
                input.Timestamps,
                input.SampleRate);

            // Argument order differs from the other calculator calls here: segment first, then the
            // keyphasor channel name.
            var balanceResult = _calculator.CalculateBalanceAngle(segment, _keyphasorChannel);

            // An empty result becomes an all-zero array of the input length, so later stages still
            // receive a full-length block.
            if (balanceResult.IsEmpty)
            {
                // 返回零数组
                double[] zeros = new double[input.Length];
                return input.WithProcessedSamples(zeros, "BalanceAngle");
            }

            // A non-empty result is passed through as is; its length is whatever the calculator
            // produced.
            return input.WithProcessedSamples(balanceResult.Samples, "BalanceAngle");
        }
    }

    /// <summary>
    /// 瞬时转速处理器（逐样本）
    /// </summary>
    public class InstantaneousRPMProcessor : ISignalProcessor
    {
        private readonly VirtualSignalCalculator _calculator;
        private readonly string _channelName;
        private readonly double _threshold;
        private bool _isKeyphasorRegistered;

        public string Name => $"InstantRPM(channel={_channelName})";

        public InstantaneousRPMProcessor(
            VirtualSignalCalculator calculator,
            string channelName,
            double threshold)
        {
            _calculator = calculator ?? throw new ArgumentNullException(nameof(calculator));
            _channelName = channelName ?? throw new ArgumentNullException(nameof(channelName));
            _threshold = threshold;
        }

        public SignalData Process(SignalData input)
        {
            if (!_isKeyphasorRegistered)
            {
                _calculator.RegisterKeyphasor(_channelName, _threshold, 0.1, "Rising");
                _isKeyphasorRegistered = true;
            }

            var segment = new DataAcquisition.DataStructures.SignalSegment(
                input.Samples,
                input.Timestamps,
                input.SampleRate);

            // Unlike SpeedProcessor, this asks the calculator for a per-sample series rather than
            // a single value.
            var rpmResult = _calculator.CalculateInstantaneousRPM(_channelName, segment);

            // An empty result falls back to zeros of the input length, as in
            // BalanceAngleProcessor.
            if (rpmResult.IsEmpty)
            {
                double[] zeros = new double[input.Length];
                return input.WithProcessedSamples(zeros, "InstantRPM");
            }

            return input.WithProcessedSamples(rpmResult.Samples, "InstantRPM");
        }
    }

    /// <summary>
    /// 瞬时频率处理器
    /// </summary>
    public class InstantaneousFrequencyProcessor : ISignalProcessor
    {
        private readonly VirtualSignalCalculator _calculator;
        private readonly string _channelName;
        private readonly double _threshold;
        private bool _isKeyphasorRegistered;

        public string Name => $"InstantFreq(channel={_channelName})";

        public InstantaneousFrequencyProcessor(
            VirtualSignalCalculator calculator,
            string channelName,
            double threshold)
        {
            _calculator = calculator ?? throw new ArgumentNullException(nameof(calculator));
            _channelName = channelName ?? throw new ArgumentNullException(nameof(channelName));
            _threshold = threshold;
        }

        public SignalData Process(SignalData input)
        {
            if (!_isKeyphasorRegistered)
            {
                _calculator.RegisterKeyphasor(_channelName, _threshold, 0.1, "Rising");
                _isKeyphasorRegistered = true;
            }

            var segment = new DataAcquisition.DataStructures.SignalSegment(
                input.Samples,
                input.Timestamps,
                input.SampleRate);

            // Same single-value CalculateFrequency call as FrequencyProcessor, repeated over the
            // block; only the output label differs.
            var frequency = _calculator.CalculateFrequency(_channelName, segment);

            var freqData = new double[input.Length];
            for (int i = 0; i < input.Length; i++)
                freqData[i] = frequency;

            return input.WithProcessedSamples(freqData, "InstantFreq");
        }
    }
}
