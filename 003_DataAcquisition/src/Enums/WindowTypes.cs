/*
 * Groups string constants naming window kinds, so callers compare against one shared spelling
 * rather than literals; the class holds no state or behavior.
 */
namespace DataAcquisition.Enums
{
    public class WindowTypes
    {
        public const string TIME = "time";
        public const string TIME_HISTORY = "time_history";
        public const string TREND = "trend";
        public const string TRENDTABLE = "trendtable";
        public const string ORBIT = "orbit";
        public const string FFT = "fft";
        public const string RUNNER_UNBALANCE = "runner_unbalance";
        public const string TIF_WAVEFORM = "tif_waveform";
        public const string POWER_METER = "power_meter";
    }
}
