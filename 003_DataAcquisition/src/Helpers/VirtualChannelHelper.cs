/*
 * Classifies channel names as virtual or physical and, for virtual ones, derives the signal type
 * and the source channel from the name alone. Matching uses case-insensitive prefix checks backed
 * by anchored, compiled regular expressions for the device-prefixed forms. The generators are the
 * counterpart of the parser: GenerateVirtualChannelName prepends "Speed_", "Frequency_", "Θ_" or
 * "SMax_", and GetSourceChannelName strips the first matching prefix again. Every check returns
 * false or null for null, empty or whitespace names instead of throwing. Because only the name is
 * inspected, any channel whose name starts with a listed prefix, such as "P_1", counts as virtual.
 */
using DataAcquisition.Events;

namespace DataAcquisition.Helpers
{
    /// <summary>
    /// 虚拟通道辅助类
    /// 提供从虚拟通道名称识别类型和源通道的统一方法
    /// 用于简化代码中对虚拟通道判断和处理逻辑
    /// </summary>
    public static class VirtualChannelHelper
    {
        #region 模式匹配

        /// <summary>
        /// 转速通道格式：Speed_[PKG]_{n}（如 Speed_Dev1_0, Speed_0）
        /// PKG 段用于区分同一计算机上的多个设备前缀，可选
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex SpeedPattern =
            new System.Text.RegularExpressions.Regex(@"^Speed(_[a-zA-Z0-9]+)?_\d+$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
        /// <summary>
        /// 频率通道格式：Frequency_[PKG]_{n}（如 Frequency_Dev1_0, Frequency_0）
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex FrequencyPattern =
            new System.Text.RegularExpressions.Regex(@"^Frequency(_[a-zA-Z0-9]+)?_\d+$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
        /// <summary>
        /// 相位角通道格式：Θ_[PKG]_{n} / Theta_ / θ_（如 Θ_Dev1_0, Θ_0）
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex BalanceAnglePattern =
            new System.Text.RegularExpressions.Regex(@"^(Θ|Theta|θ)(_[a-zA-Z0-9]+)?_\d+$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
        /// <summary>
        /// 频谱差值通道格式：SMax_{ChannelX}_{ChannelY}（使用下划线分隔）
        /// 例如：SMax_Speed_Dev1_0_Speed_Dev1_1
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex SMaxPattern =
            new System.Text.RegularExpressions.Regex(@"^SMax_.+_.+$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
        /// <summary>
        /// 电量变送器虚拟通道格式：
        /// - 相电压: V_an, V_bn, V_cn
        /// - 线电压: V_ab, V_bc, V_ca
        /// - 三相功率: P_total, Q_total, S_total
        /// - 单相功率: P_a, P_b, P_c, Q_a, Q_b, Q_c, S_a, S_b, S_c
        /// - 功率因数: FP_total, FP_a, FP_b, FP_c
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex PowerMeterPattern =
            new System.Text.RegularExpressions.Regex(@"^(V_(an|bn|cn|ab|bc|ca)|[PQS]_(a|b|c|total)|FP_(a|b|c|total))$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

        #endregion

        #region 虚拟通道前缀定义

        /// <summary>
        /// 虚拟通道前缀列表
        /// 用于识别和区分虚拟通道与物理通道
        /// </summary>
        private static readonly string[] VirtualPrefixes = 
        { 
            "Speed_",
            "Frequency_",
            "Θ_",
            "Theta_",
            "θ_",
            "RPM_",
            "Phase_",
            "Amplitude_",
            "1X_",
            "2X_",
            "3X_",
            "SMax_",
            "V_",   // 相电压/线电压
            "P_",
            "Q_",
            "S_",
            "FP_"
        };

        #endregion

        #region 公共方法

        /// <summary>
        /// 判断是否为电量变送器虚拟通道
        /// </summary>
        /// <param name="channelName">通道名称</param>
        /// <returns>是否为电量变送器虚拟通道</returns>
        public static bool IsPowerMeterChannel(string channelName)
        {
            // The whitespace guard also covers null, which Regex.IsMatch would reject with an
            // exception.
            if (string.IsNullOrWhiteSpace(channelName))
                return false;
            
            // The pattern is anchored at both ends and ignores case. "p_total" and "FP_a" match,
            // but "P_total2" and "V_ab1" do not.
            return PowerMeterPattern.IsMatch(channelName);
        }

        /// <summary>
        /// 判断是否为虚拟通道
        /// </summary>
        /// <param name="channelName">通道名称</param>
        /// <returns>是否为虚拟通道</returns>
        public static bool IsVirtualChannel(string channelName)
        {
            if (string.IsNullOrWhiteSpace(channelName))
                return false;
            
            // Any listed prefix, compared case-insensitively, is enough, even with nothing valid
            // after it. For example, "Speed_" alone or "S_anything" is reported as virtual.
            foreach (var prefix in VirtualPrefixes)
            {
                if (channelName.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            
            // 使用正则匹配包含设备前缀的虚拟通道格式（多设备支持）
            if (SpeedPattern.IsMatch(channelName) ||
                FrequencyPattern.IsMatch(channelName) ||
                BalanceAnglePattern.IsMatch(channelName) ||
                SMaxPattern.IsMatch(channelName) ||
                PowerMeterPattern.IsMatch(channelName))
                return true;
            
            // Only names that match no prefix and no pattern, such as "Dev1/ai0", are treated as
            // physical.
            return false;
        }
        
        /// <summary>
        /// 从虚拟通道名称获取信号类型
        /// </summary>
        /// <param name="channelName">虚拟通道名称</param>
        /// <returns>信号类型，如果无法识别则返回null</returns>
        public static VirtualSignalType? GetVirtualSignalType(string channelName)
        {
            // The order of the tests decides the result. SMax comes first because an SMax name
            // embeds other channel names: "SMax_Speed_Dev1_0_Speed_Dev1_1" starts with "SMax_" and
            // is returned as SMax, not Speed.
            if (string.IsNullOrWhiteSpace(channelName))
                return null;

            // 优先匹配带前缀的完整虚拟通道名
            if (channelName.StartsWith("SMax_", System.StringComparison.OrdinalIgnoreCase) || SMaxPattern.IsMatch(channelName))
                return VirtualSignalType.SMax;
            // "RPM_" names count as Speed here, the same as in IsSpeedChannel.
            if (channelName.StartsWith("Speed_", System.StringComparison.OrdinalIgnoreCase) || channelName.StartsWith("RPM_", System.StringComparison.OrdinalIgnoreCase) || SpeedPattern.IsMatch(channelName))
                return VirtualSignalType.Speed;
            if (channelName.StartsWith("Frequency_", System.StringComparison.OrdinalIgnoreCase) || FrequencyPattern.IsMatch(channelName))
                return VirtualSignalType.Frequency;
            // "Phase_" names are classed as BalanceAngle alongside the three theta spellings.
            if (channelName.StartsWith("Θ_", System.StringComparison.OrdinalIgnoreCase) || channelName.StartsWith("Theta_", System.StringComparison.OrdinalIgnoreCase) || channelName.StartsWith("θ_", System.StringComparison.OrdinalIgnoreCase) || channelName.StartsWith("Phase_", System.StringComparison.OrdinalIgnoreCase) || BalanceAnglePattern.IsMatch(channelName))
                return VirtualSignalType.BalanceAngle;

            // 电量变送器虚拟通道 → PowerMeter
            if (channelName.StartsWith("V_", System.StringComparison.OrdinalIgnoreCase) ||
                channelName.StartsWith("P_", System.StringComparison.OrdinalIgnoreCase) ||
                channelName.StartsWith("Q_", System.StringComparison.OrdinalIgnoreCase) ||
                channelName.StartsWith("S_", System.StringComparison.OrdinalIgnoreCase) ||
                channelName.StartsWith("FP_", System.StringComparison.OrdinalIgnoreCase) ||
                PowerMeterPattern.IsMatch(channelName))
                return VirtualSignalType.PowerMeter;

            // 兜底策略：使用IsPowerMeterChannel再判断一次
            if (IsPowerMeterChannel(channelName))
                return VirtualSignalType.PowerMeter;

            // Order-analysis names such as "1X_Dev1_0" or "Amplitude_Dev1_0" match none of the
            // tests above and end here with null, even though IsVirtualChannel accepts them.
            return null;
        }
        
        /// <summary>
        /// 判断是否为频谱差值虚拟通道
        /// </summary>
        /// <param name="channelName">通道名称</param>
        /// <returns>是否为频谱差值虚拟通道</returns>
        public static bool IsSMaxChannel(string channelName)
        {
            if (string.IsNullOrWhiteSpace(channelName))
                return false;
            
            // The bare "SMax_" prefix is enough, while the pattern alone would need at least
            // "SMax_a_b".
            return channelName.StartsWith("SMax_", System.StringComparison.OrdinalIgnoreCase) ||
                   SMaxPattern.IsMatch(channelName);
        }
        
        /// <summary>
        /// 判断是否为转速虚拟通道
        /// </summary>
        /// <param name="channelName">通道名称</param>
        /// <returns>是否为转速虚拟通道</returns>
        public static bool IsSpeedChannel(string channelName)
        {
            if (string.IsNullOrWhiteSpace(channelName))
                return false;
            
            // The prefix test is looser than the pattern. "Speed_abc" passes through the prefix
            // although SpeedPattern requires a trailing number.
            return channelName.StartsWith("Speed_", System.StringComparison.OrdinalIgnoreCase) ||
                   channelName.StartsWith("RPM_", System.StringComparison.OrdinalIgnoreCase) ||
                   SpeedPattern.IsMatch(channelName);
        }
        
        /// <summary>
        /// 判断是否为频率虚拟通道
        /// </summary>
        /// <param name="channelName">通道名称</param>
        /// <returns>是否为频率虚拟通道</returns>
        public static bool IsFrequencyChannel(string channelName)
        {
            if (string.IsNullOrWhiteSpace(channelName))
                return false;
            
            // As with speed, the "Frequency_" prefix alone accepts names that FrequencyPattern
            // would reject, such as "Frequency_x".
            return channelName.StartsWith("Frequency_", System.StringComparison.OrdinalIgnoreCase) ||
                   FrequencyPattern.IsMatch(channelName);
        }
        
        /// <summary>
        /// 判断是否为相位角虚拟通道
        /// </summary>
        /// <param name="channelName">通道名称</param>
        /// <returns>是否为相位角虚拟通道</returns>
        public static bool IsBalanceAngleChannel(string channelName)
        {
            if (string.IsNullOrWhiteSpace(channelName))
                return false;
            
            // Accepts the same four prefixes and pattern that GetVirtualSignalType maps to
            // BalanceAngle, so the two stay consistent.
            return channelName.StartsWith("Θ_", System.StringComparison.OrdinalIgnoreCase) || 
                   channelName.StartsWith("Theta_", System.StringComparison.OrdinalIgnoreCase) ||
                   channelName.StartsWith("θ_", System.StringComparison.OrdinalIgnoreCase) ||
                   channelName.StartsWith("Phase_", System.StringComparison.OrdinalIgnoreCase) ||
                   BalanceAnglePattern.IsMatch(channelName);
        }
        
        /// <summary>
        /// 判断是否为阶次分析虚拟通道
        /// </summary>
        /// <param name="channelName">通道名称</param>
        /// <returns>是否为阶次分析虚拟通道</returns>
        public static bool IsOrderChannel(string channelName)
        {
            if (string.IsNullOrWhiteSpace(channelName))
                return false;
            
            // Prefix-only test with no pattern behind it, so any suffix after "1X_", "2X_", "3X_"
            // or "Amplitude_" is accepted.
            return channelName.StartsWith("1X_", System.StringComparison.OrdinalIgnoreCase) || 
                   channelName.StartsWith("2X_", System.StringComparison.OrdinalIgnoreCase) || 
                   channelName.StartsWith("3X_", System.StringComparison.OrdinalIgnoreCase) || 
                   channelName.StartsWith("Amplitude_", System.StringComparison.OrdinalIgnoreCase);
        }
        
        /// <summary>
        /// 从虚拟通道名称解析出原始通道名称
        /// </summary>
        /// <param name="virtualChannelName">虚拟通道名称</param>
        /// <returns>原始通道名称，如果解析失败则返回原名称</returns>
        public static string GetSourceChannelName(string virtualChannelName)
        {
            if (string.IsNullOrWhiteSpace(virtualChannelName))
                return null;
            
            // Blank input returns null, not the original name as the summary says.
            // Power-meter names are generated unchanged from their source, so they are their own
            // source.
            if (IsPowerMeterChannel(virtualChannelName))
                return virtualChannelName;
            // Power-meter names must be handled before this loop. Otherwise "P_a" would match the
            // "P_" prefix and come back as "a" instead of itself.
            foreach (var prefix in VirtualPrefixes)
            {
                if (virtualChannelName.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
                {
                    // The first matching prefix in array order wins, and only that one is
                    // stripped. "Speed_Dev1_0" gives "Dev1_0". "SMax_A_B" gives "A_B", a joined
                    // pair rather than a single channel.
                    return virtualChannelName.Substring(prefix.Length);
                }
            }
            
            // A name with no known prefix comes back unchanged, so a physical channel is its own
            // source.
            return virtualChannelName;
        }
        
        /// <summary>
        /// 生成虚拟通道名称
        /// </summary>
        /// <param name="sourceChannelName">源通道名称</param>
        /// <param name="signalType">信号类型</param>
        /// <returns>虚拟通道名称</returns>
        public static string GenerateVirtualChannelName(string sourceChannelName, VirtualSignalType signalType)
        {
            // A blank source yields null rather than a name, so callers must check before using
            // the result.
            if (string.IsNullOrWhiteSpace(sourceChannelName))
                return null;
            
            switch (signalType)
            {
                case VirtualSignalType.Speed:
                    // For example, "Dev1_0" becomes "Speed_Dev1_0", which GetSourceChannelName
                    // strips back to "Dev1_0".
                    return "Speed_" + sourceChannelName;
                case VirtualSignalType.Frequency:
                    return "Frequency_" + sourceChannelName;
                case VirtualSignalType.BalanceAngle:
                    // Always generates the uppercase theta form, although the parsers also accept
                    // "Theta_" and "θ_".
                    return "Θ_" + sourceChannelName;
                case VirtualSignalType.PowerMeter:
                    // 电量变送器虚拟通道直接使用源通道名称
                    return sourceChannelName;
                default:
                    // Types with no rule here, SMax included, return the source name unchanged.
                    // SMax names come from the two-channel overload below instead.
                    return sourceChannelName;
            }
        }
        
        /// <summary>
        /// 生成频谱差值虚拟通道名称
        /// </summary>
        /// <param name="channelX">X通道</param>
        /// <param name="channelY">Y通道</param>
        /// <returns>虚拟通道名称</returns>
        public static string GenerateVirtualChannelName(string channelX, string channelY)
        {
            // No null check is made. C# concatenation treats null as empty, so a null X with Y =
            // "B" gives "SMax__B".
            return "SMax_" + channelX + "_" + channelY;
        }
        
        #endregion
    }
}
