using System;

namespace DataAcquisition.Processing.Harmonics
{
    /// <summary>
    /// Goertzel 单 bin DFT 算法，用于高效的倍频检测
    /// 
    /// 原理：
    ///   计算某一频率点上的信号幅值和相位
    ///   利用 Goertzel 算法迭代计算：
    ///   s[n] = x[n] + 2*cos(2πf/fs)*s[n-1] - s[n-2]
    ///   幅值 Mag = |y[N-1]|
    ///   相位 Phase = Atan2(Im, Re)
    /// </summary>
    public static class GoertzelFilter
    {
        /// <summary>
        /// 计算某一频率的幅值和相位（弧度）
        /// </summary>
        /// <param name="samples">样本数组</param>
        /// <param name="sampleCount">样本数量</param>
        /// <param name="targetFrequencyHz">目标频率（Hz）</param>
        /// <param name="sampleRate">采样率（Hz）</param>
        /// <returns>Tuple<幅值, 相位(弧度)></returns>
        public static (double amplitude, double phaseRadians) Compute(
            double[] samples,
            int sampleCount,
            double targetFrequencyHz,
            double sampleRate)
        {
            // Fewer than 2 samples, a non-positive rate or a non-positive frequency gives
            // amplitude 0 and phase 0, not an error.
            if (samples == null || sampleCount < 2 || sampleRate <= 0 || targetFrequencyHz <= 0)
                return (0, 0);

            sampleCount = Math.Min(sampleCount, samples.Length);

            // 目标频率对应的 bin 位置
            double binFreq = targetFrequencyHz * sampleCount / sampleRate;
            // This simplifies to 2π·f/fs. For example, 50 Hz at 1000 Hz gives ω = 0.314 rad per
            // sample.
            double omega = 2 * Math.PI * binFreq / sampleCount;
            double cosOmega = Math.Cos(omega);
            double sinOmega = Math.Sin(omega);

            // Goertzel 系数：2*cos(ω)
            double coeff = 2.0 * cosOmega;

            // 初始化 s[-1] = 0, s[-2] = 0
            double s_n1 = 0;  // s[n-1]
            double s_n2 = 0;  // s[n-2]

            // 迭代计算 s[n]
            for (int n = 0; n < sampleCount; n++)
            {
                double s_n = samples[n] + coeff * s_n1 - s_n2;
                s_n2 = s_n1;
                s_n1 = s_n;
            }

            // 计算最终的实部和虚部
            // real = s[N-1] - s[N-2]*cos(ω)
            // imag = s[N-2] * sin(ω)
            double real = s_n1 - s_n2 * cosOmega;
            double imag = s_n2 * sinOmega;

            // 幅值：标准化为原始信号的幅值
            double amplitude = 2.0 * Math.Sqrt(real * real + imag * imag) / sampleCount;

            // 相位：atan2. The result is the phase at the last sample; turning it back by
            // ω·(N-1) gives the phase at the first sample, which the keyphasor offset assumes.
            double phaseRadians = Math.Atan2(imag, real) - omega * (sampleCount - 1);

            return (amplitude, phaseRadians);
        }

        /// <summary>
        /// 计算某一频率的幅值和相位（相对于参考相位）
        /// </summary>
        /// <param name="samples">样本数组</param>
        /// <param name="sampleCount">样本数量</param>
        /// <param name="targetFrequencyHz">目标频率（Hz）</param>
        /// <param name="sampleRate">采样率（Hz）</param>
        /// <param name="phaseOffsetRadians">相位参考偏移（弧度）</param>
        /// <returns>Tuple<幅值, 相位(度) >，相位相对于偏移量</returns>
        public static (double amplitude, double phaseDegrees) ComputeWithPhaseReference(
            double[] samples,
            int sampleCount,
            double targetFrequencyHz,
            double sampleRate,
            double phaseOffsetRadians = 0)
        {
            var (amplitude, phaseRadians) = Compute(samples, sampleCount, targetFrequencyHz, sampleRate);

            // 转换为度，并相对于参考偏移
            double phaseDegrees = (phaseRadians - phaseOffsetRadians) * 180.0 / Math.PI;

            // 归一化到 [0, 360)
            phaseDegrees = (phaseDegrees % 360 + 360) % 360;

            return (amplitude, phaseDegrees);
        }
    }
}
