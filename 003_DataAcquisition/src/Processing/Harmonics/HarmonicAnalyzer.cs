/*
 * Measures amplitude and phase at multiples of shaft speed for one block of samples, running
 * GoertzelFilter once per configured order. Analyze checks the held HarmonicConfig, the RPM, the
 * sample count and the number of shaft turns in the block. At the first failed check it returns a
 * HarmonicResult with IsValid false and a reason. Under keyphasor referencing with a known pulse
 * time, each order's phase is taken relative to that pulse; otherwise the Goertzel phase is used
 * unchanged. UpdateConfig replaces the whole config between calls.
 */
using System;
using System.Linq;
using DataAcquisition.DataStructures;

namespace DataAcquisition.Processing.Harmonics
{
    /// <summary>
    /// 倍频分析器 - 计算 1X、2X、3X 倍频的幅值和相位
    /// 
    /// 特点：
    ///   - 使用 Goertzel 算法（O(N)）
    ///   - 支持相位参考（Keyphasor 或绝对时间）
    ///   - 自动 RPM 依赖性检查
    ///   - 支持转状态检测（转速为 0 时返回无效）
    /// </summary>
    public class HarmonicAnalyzer
    {
        /// <summary>
        /// Never null: the constructor and UpdateConfig both substitute a default HarmonicConfig
        /// (orders 1 and 2, enabled, two cycles minimum) for null.
        /// </summary>
        private HarmonicConfig _config;

        /// <summary>
        /// 创建倍频分析器
        /// </summary>
        /// <param name="config">分析配置</param>
        public HarmonicAnalyzer(HarmonicConfig config = null)
        {
            _config = config ?? new HarmonicConfig();
        }

        /// <summary>
        /// 更新配置（用于运行时参数调整）
        /// </summary>
        /// <param name="config">新配置</param>
        public void UpdateConfig(HarmonicConfig config)
        {
            _config = config ?? new HarmonicConfig();
        }

        /// <summary>
        /// 获取当前配置
        /// </summary>
        public HarmonicConfig Config => _config;

        /// <summary>
        /// 分析一段信号，返回所有配置的倍频成分
        /// </summary>
        /// <param name="samples">样本数组</param>
        /// <param name="sampleCount">样本数量</param>
        /// <param name="sampleRate">采样率（Hz）</param>
        /// <param name="currentRPM">当前转速 RPM</param>
        /// <param name="lastKeyphasorTimestamp">Keyphasor 脉冲时间戳（秒）</param>
        /// <param name="segmentStartTimestamp">本段信号的起始时间戳（秒）</param>
        /// <returns>倍频分析结果</returns>
        public HarmonicResult Analyze(
            double[] samples,
            int sampleCount,
            double sampleRate,
            double currentRPM,
            double lastKeyphasorTimestamp = -1,
            double segmentStartTimestamp = 0)
        {
            // RPMUsed is set before any check, so invalid results still report the speed they were
            // judged on.
            var result = new HarmonicResult { RPMUsed = currentRPM };

            // ==================== 有效性检查 ====================

            if (!_config.IsEnabled)
            {
                result.IsValid = false;
                result.InvalidReason = "Harmonic analysis disabled";
                return result;
            }

            // 关键检查：转速为 0（转状态改变或转速尚未确立）
            if (currentRPM <= 0)
            {
                result.IsValid = false;
                result.InvalidReason = "No RPM available";
                return result;
            }

            if (samples == null || sampleCount < 10)
            {
                result.IsValid = false;
                result.InvalidReason = "Insufficient data";
                return result;
            }

            // Caps the count at the array length so the Goertzel loop never reads past the end.
            sampleCount = Math.Min(sampleCount, samples.Length);

            // ==================== 最小周期数检查 ====================
            // 段内至少要包含 MinCyclesRequired 转

            double rpm_Hz = currentRPM / 60.0;  // 转速（Hz）
            double segmentDuration = sampleCount / sampleRate;  // 段的持续时间（秒）
            // Example: 3000 RPM is 50 Hz; 1000 samples at 10 kHz last 0.1 s, giving 5 turns, which
            // passes the default minimum of 2.
            double cyclesInSegment = rpm_Hz * segmentDuration;  // 在此段内包含的转数

            if (cyclesInSegment < _config.MinCyclesRequired)
            {
                result.IsValid = false;
                result.InvalidReason = $"Too few cycles ({cyclesInSegment:F1} < {_config.MinCyclesRequired})";
                return result;
            }

            // ==================== 计算相位参考 ====================

            double phaseOffsetRadians = 0;

            // A negative lastKeyphasorTimestamp (the default -1) means no pulse is known, so the
            // offset stays zero even in keyphasor mode.
            if (_config.PhaseReference == PhaseReference.Keyphasor
                && lastKeyphasorTimestamp >= 0)
            {
                // 计算 Keyphasor 脉冲距离段起始有多少转

                double timeSinceKeyphasor = lastKeyphasorTimestamp - segmentStartTimestamp;
                // Turns from block start to pulse; e.g. a pulse 0.012 s after the start at 50 Hz
                // is 0.6 turns, an offset of 1.2π rad. A pulse before the block start gives a
                // negative count.
                double cyclesSinceKeyphasor = rpm_Hz * timeSinceKeyphasor;

                // 相位参考 = 2π × 已转过的圈数
                phaseOffsetRadians = 2.0 * Math.PI * cyclesSinceKeyphasor;
            }
            // else: 使用绝对时间参考（relative=0）

            // ==================== 计算各倍频成分 ====================

            result.IsValid = true;

            // Each order becomes one dictionary entry keyed by its value, so a repeated order
            // overwrites the earlier entry. IsValid stays true even when some orders end with zero
            // amplitude and NaN phase.
            foreach (var order in _config.Harmonics)
            {
                // 计算目标频率
                double targetFreqHz = rpm_Hz * order;

                // 验证频率在合理范围内
                if (targetFreqHz >= sampleRate / 2)
                {
                    // 超过奈奎斯特频率
                    result.Components[order] = new HarmonicComponent
                    {
                        HarmonicOrder = order,
                        FrequencyHz = targetFreqHz,
                        Amplitude = 0,
                        PhaseDegrees = double.NaN,
                        PhaseRadians = double.NaN
                    };
                    // Orders at or above half the sample rate get a placeholder entry instead of a
                    // Goertzel result, so every configured order still has a key.
                    continue;
                }

                // Bin width; 10 kHz over 1000 samples is 10 Hz, so an order below 10 Hz gets the
                // same placeholder.
                double freqResolution = sampleRate / sampleCount;
                if (targetFreqHz < freqResolution)
                {
                    // 频率低于频率分辨率
                    result.Components[order] = new HarmonicComponent
                    {
                        HarmonicOrder = order,
                        FrequencyHz = targetFreqHz,
                        Amplitude = 0,
                        PhaseDegrees = double.NaN,
                        PhaseRadians = double.NaN
                    };
                    continue;
                }

                // 计算幅值和相位
                var (amplitude, phaseDegrees) = GoertzelFilter.ComputeWithPhaseReference(
                    samples,
                    sampleCount,
                    targetFreqHz,
                    sampleRate,
                    phaseOffsetRadians * order);  // 倍频成分的相位参考也需要乘以倍数

                // 保存结果
                result.Components[order] = new HarmonicComponent
                {
                    HarmonicOrder = order,
                    FrequencyHz = targetFreqHz,
                    Amplitude = amplitude,
                    PhaseDegrees = phaseDegrees,
                    PhaseRadians = phaseDegrees * Math.PI / 180.0
                };
            }

            return result;
        }
    }
}
