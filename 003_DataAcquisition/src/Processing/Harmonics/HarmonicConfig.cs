using System.Collections.Generic;

namespace DataAcquisition.Processing.Harmonics
{
    /// <summary>
    /// 倍频配置 - 用户可调整的参数
    /// </summary>
    public class HarmonicConfig
    {
        /// <summary>
        /// 相位参考方式：
        /// - Keyphasor: 使用转子上的标记相位（推荐，最准确）
        /// - AbsoluteTime: 使用绝对时间（0° = t0）
        /// </summary>
        public PhaseReference PhaseReference { get; set; }

        /// <summary>
        /// 相位参考信号通道名（通常是 Keyphasor/电涡流探头）
        /// 只在 PhaseReference == Keyphasor 时使用
        /// </summary>
        public string KeyphasorChannelName { get; set; }

        /// <summary>
        /// 要计算的倍频列表
        /// 例如：[1, 2] 表示计算 1X 和 2X
        /// 该列表必须与 UI 显示一致
        /// </summary>
        public List<double> Harmonics { get; set; } = new List<double> { 1, 2 };

        /// <summary>
        /// 是否启用倍频分析
        /// </summary>
        public bool IsEnabled { get; set; } = true;

        /// <summary>
        /// 最小有效周期数 - 段内至少要包含多少转才能有效
        /// (例如：1X 需要至少 2 个周期)
        /// </summary>
        public int MinCyclesRequired { get; set; } = 2;
    }
}
