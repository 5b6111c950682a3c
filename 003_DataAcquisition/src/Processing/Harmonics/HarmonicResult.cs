using System.Collections.Generic;

namespace DataAcquisition.Processing.Harmonics
{
    /// <summary>
    /// 倍频分析结果
    /// </summary>
    public class HarmonicResult
    {
        /// <summary>
        /// 计算得到的倍频成分字典
        /// Key: 倍频次数（1, 2, 3...）
        /// Value: 倍频成分（幅值、相位等）
        /// </summary>
        public Dictionary<double, HarmonicComponent> Components { get; set; } = new Dictionary<double, HarmonicComponent>();

        /// <summary>
        /// 分析时使用的转速（RPM）
        /// </summary>
        public double RPMUsed { get; set; }

        /// <summary>
        /// 该结果是否有效
        /// 失败的原因：转速为 0、数据不足、参考信号缺失等
        /// </summary>
        public bool IsValid { get; set; }

        /// <summary>
        /// 如果 IsValid == false，原因是什么
        /// </summary>
        public string InvalidReason { get; set; }

        #region 便捷属性访问

        /// <summary>
        /// 1X 倍频幅值
        /// </summary>
        public double Amplitude1X
        {
            // A missing order reads as amplitude 0 but phase NaN. Callers should test the phase,
            // not the amplitude, to tell "absent" from "zero".
            get => Components.TryGetValue(1, out var comp) ? comp.Amplitude : 0;
        }

        /// <summary>
        /// 1X 倍频相位（度）
        /// </summary>
        public double Phase1X
        {
            get => Components.TryGetValue(1, out var comp) ? comp.PhaseDegrees : double.NaN;
        }

        /// <summary>
        /// 2X 倍频幅值
        /// </summary>
        public double Amplitude2X
        {
            get => Components.TryGetValue(2, out var comp) ? comp.Amplitude : 0;
        }

        /// <summary>
        /// 2X 倍频相位（度）
        /// </summary>
        public double Phase2X
        {
            get => Components.TryGetValue(2, out var comp) ? comp.PhaseDegrees : double.NaN;
        }

        /// <summary>
        /// 获取任意倍频的幅值
        /// </summary>
        public double GetAmplitude(double order)
        {
            // Lookup uses a double key, so only an exact match hits. An order of 1.0 matches 1,
            // but a computed value like 0.999… does not.
            return Components.TryGetValue(order, out var comp) ? comp.Amplitude : 0;
        }

        /// <summary>
        /// 获取任意倍频的相位（度）
        /// </summary>
        public double GetPhaseDegrees(double order)
        {
            return Components.TryGetValue(order, out var comp) ? comp.PhaseDegrees : double.NaN;
        }

        #endregion
    }

    /// <summary>
    /// 单个倍频成分
    /// </summary>
    public class HarmonicComponent
    {
        /// <summary>
        /// 倍频次数（1.0 = 1X, 2.0 = 2X）
        /// </summary>
        public double HarmonicOrder { get; set; }

        /// <summary>
        /// 频率值（Hz）
        /// </summary>
        public double FrequencyHz { get; set; }

        /// <summary>
        /// 幅值（工程单位）
        /// </summary>
        public double Amplitude { get; set; }

        /// <summary>
        /// 相位（度，0-360）
        /// </summary>
        public double PhaseDegrees { get; set; }

        /// <summary>
        /// 相位（弧度，用于计算）
        /// </summary>
        public double PhaseRadians { get; set; }

        public override string ToString()
        {
            // The phase is printed as given, so NaN entries show as NaN.
            return $"{HarmonicOrder}X: {Amplitude:F4} ∠{PhaseDegrees:F1}° @ {FrequencyHz:F1}Hz";
        }
    }
}
