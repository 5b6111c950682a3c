/*
 * Lists chart window kinds, numbered 0 through 8 in declaration order.
 */
namespace DataAcquisition.Enums;

public enum WindowType
{
    TIME,
    TIME_HISTORY,
    TREND,
    TRENDTABLE,
    ORBIT,
    FFT,
    RUNNER_UNBALANCE,
    TIF_WAVEFORM,
    POWER_METER
};
