/*
 * Holds the constants shared by acquisition, charting and settings code, grouped into nested
 * static classes by topic. Integration and function types pair each name with an integer key in a
 * private dictionary, so a stored key can be turned back into its name. Key lookups fall back to a
 * fixed default for unknown keys. The filter, axis and validation helpers check input against
 * fixed lists or numeric ranges and keep no state. The read-only lists and dictionaries are built
 * once per nested class and are never modified afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataAcquisition.Constants;

/// <summary>
/// Constantes centralisées pour éviter les magic strings dans le code
/// </summary>
public static class ApplicationConstants
{
    #region Static Constants

    public const int RPM = 0;
    public const int HZ = 1;
    public const int DISTANCE = 60;
    public const string BACKUP_TDMS_FILENAME = "WaveformBkp";
    public const string DEFAULT_RECORD_TDMS_FILE = "waveformRecordBkp";
    public const string UPDATE_SERVER_URL = "http://update-server.example";

    // Virtual channel name prefixes - single source of truth
    public const string BALANCE_ANGLE_PREFIX = "Θ_";

    /// <summary>
    /// This differs from BALANCE_ANGLE_PREFIX, so a channel name built with one prefix is not
    /// matched by a StartsWith check on the other.
    /// </summary>
    public const string B_ANGLE_PREFIX = "BalanceAngle_";

    public const string SPEED_PREFIX = "Speed_";

    public const string FREQUENCY_PREFIX = "Frequency_";
    public const string SMAX_PREFIX = "SMax_";

    public const string POWER_METER_PREFIX = "";

    #endregion

    /// <summary>
    /// Types d'intégration disponibles pour les calculs de signal
    /// </summary>
    public static class IntegrationTypes
    {
        public const string NONE = "";
        public const string INTEGRATION = "Integration";
        public const string DT = "dt";
        public const string DT_SQUARED = "dt²";

        /// <summary>
        /// Keys 0 to 3 are the stored form of each integration type, and the values are the names
        /// shown to users; only read access is exposed through Types.
        /// </summary>
        private static readonly IReadOnlyDictionary<int, string> _types = new Dictionary<int, string>
        {
            { 0, NONE },
            { 1, INTEGRATION },
            { 2, DT },
            { 3, DT_SQUARED }
        };

        /// <summary>
        /// Returns the same instance as the private field on every call, unlike AllTypes, which
        /// builds a new list each time.
        /// </summary>
        public static IReadOnlyDictionary<int, string> Types => _types;

        /// <summary>
        /// An unknown key such as 7 or -1 yields NONE instead of throwing, so bad stored data
        /// silently reads as no integration.
        /// </summary>
        public static string GetIntegrationType(int key)
            => _types.TryGetValue(key, out var value) ? value : NONE;

        public static int? GetKey(string value)
            => _types.FirstOrDefault(kvp => kvp.Value == value).Key;

        /// <summary>
        /// Allocates a new read-only list on every read, so keep the result rather than reading
        /// this property repeatedly in a loop.
        /// </summary>
        public static IReadOnlyList<string> AllTypes => _types.Values.ToList().AsReadOnly();
    }

    /// <summary>
    /// Types de fonctions pour l'analyse statistique
    /// </summary>
    public static class FunctionTypes
    {
        public const string MEAN = "Mean";
        public const string PEAK_TO_PEAK = "P-P";
        public const string MIN = "Min";
        public const string MAX = "Max";
        public const string RMS = "RMS";
        public const string AMPLITUDE_1X = "1X";
        public const string PHASE_1X = "Φ1X";
        public const string AMPLITUDE_2X = "2X";
        public const string PHASE_2X = "Φ2X";

        /// <summary>
        /// Keys 0 to 8 follow the declaration order of the constants above, while BasicTypes lists
        /// RMS second and so is not in key order.
        /// </summary>
        private static readonly IReadOnlyDictionary<int, string> _types = new Dictionary<int, string>
        {
            { 0, MEAN },
            { 1, PEAK_TO_PEAK },
            { 2, MIN },
            { 3, MAX },
            { 4, RMS },
            { 5, AMPLITUDE_1X },
            { 6, PHASE_1X },
            { 7, AMPLITUDE_2X },
            { 8, PHASE_2X }
        };

        public static IReadOnlyDictionary<int, string> Types => _types;

        /// <summary>
        /// Unknown keys fall back to MEAN, so a key such as 9 reads as the mean function rather
        /// than failing.
        /// </summary>
        public static string GetFunctionType(int key)
            => _types.TryGetValue(key, out var value) ? value : MEAN;

        public static int? GetKey(string value)
            => _types.FirstOrDefault(kvp => kvp.Value == value).Key;

        /// <summary>
        /// Functions applicable to raw statistics.
        /// </summary>
        public static readonly string[] BasicTypes = [MEAN, RMS, PEAK_TO_PEAK, MIN, MAX];

        /// <summary>
        /// Functions applicable to harmonic statistics.
        /// </summary>
        public static readonly string[] HarmonicTypes = [AMPLITUDE_1X, PHASE_1X, AMPLITUDE_2X, PHASE_2X];

        /// <summary>
        /// Matches exactly the four HarmonicTypes names using ordinal equality, so null or a
        /// differently cased name such as "1x" returns false.
        /// </summary>
        public static bool IsHarmonicType(string functionType)
            => functionType == AMPLITUDE_1X || functionType == PHASE_1X
            || functionType == AMPLITUDE_2X || functionType == PHASE_2X;

        /// <summary>
        /// Both phase names are also harmonic names, so whenever this returns true, IsHarmonicType
        /// also returns true.
        /// </summary>
        public static bool IsPhaseType(string functionType)
            => functionType == PHASE_1X || functionType == PHASE_2X;

        /// <summary>
        /// Like IntegrationTypes.AllTypes, this builds a fresh list on each access.
        /// </summary>
        public static IReadOnlyList<string> AllTypes => _types.Values.ToList().AsReadOnly();
    }

    /// <summary>
    /// Filtres et types de filtres disponibles
    /// </summary>
    public static class FilterConstants
    {
        public static class Names
        {
            public const string HANNING = "Hanning";
            public const string HAMMING = "Hamming";
            public const string TRIANGULAR = "Triangular";
            public const string BLACKMAN = "Blackman";
            public const string EXACT_BLACKMAN = "Exact Blackman";
            public const string BLACKMAN_HARRIS = "Blackman-Harris";
            public const string KAISER_BESSEL = "Kaiser-Bessel";
            public const string FLAT_TOP = "Flat Top";

            /// <summary>
            /// IsValidFilter only tests membership in this list with case-sensitive equality, so
            /// "hanning" is rejected.
            /// </summary>
            public static IReadOnlyList<string> AllNames { get; } = new[]
            {
                HANNING, HAMMING, TRIANGULAR, BLACKMAN,
                EXACT_BLACKMAN, BLACKMAN_HARRIS, KAISER_BESSEL, FLAT_TOP
            };
        }

        public static class Types
        {
            public const string LOWPASS = "Lowpass";
            public const string HIGHPASS = "Highpass";
            public const string BANDPASS = "Bandpass";
            public const string BANDSTOP = "Bandstop";

            public static IReadOnlyList<string> AllTypes { get; } = new[]
            {
                LOWPASS, HIGHPASS, BANDPASS, BANDSTOP
            };
        }

        /// <summary>
        /// Name and type are checked independently, so any listed name pairs with any listed type.
        /// ("Hanning", "Bandpass") passes, but ("Hanning", "bandpass") fails on case.
        /// </summary>
        public static bool IsValidFilter(string filterName, string filterType)
            => Names.AllNames.Contains(filterName) && Types.AllTypes.Contains(filterType);

        /// <summary>
        /// Returns Hanning with Bandpass, a pair that IsValidFilter accepts.
        /// </summary>
        public static (string Name, string Type) GetDefaultFilter()
            => (Names.HANNING, Types.BANDPASS);
    }

    /// <summary>
    /// Axes Y disponibles pour l'affichage des signaux
    /// </summary>
    public static class AxisConstants
    {
        /// <summary>
        /// Axis ids are lowercase, and IsValidYAxis compares case-sensitively, so "Y1" is rejected.
        /// </summary>
        public static IReadOnlyList<string> YAxes { get; } = new[] { "y1", "y2", "y3", "y4" };

        public static bool IsValidYAxis(string axis)
            => YAxes.Contains(axis);

        /// <summary>
        /// Always returns the first entry, "y1".
        /// </summary>
        public static string GetDefaultYAxis() => YAxes[0];
    }

    /// <summary>
    /// Validation des plages de paramètres
    /// </summary>
    public static class Validation
    {
        /// <summary>
        /// Zero is excluded and the upper bound is inclusive, so 100000 passes while 0 and 100000.5
        /// fail. NaN fails both comparisons and returns false.
        /// </summary>
        public static bool IsValidFrequency(double frequency)
            => frequency > 0 && frequency <= 100_000;

        /// <summary>
        /// Accepts 1 through 200000 inclusive; zero and negative rates fail.
        /// </summary>
        public static bool IsValidSampleRate(int sampleRate)
            => sampleRate > 0 && sampleRate <= 200_000;

        /// <summary>
        /// Accepts 1 through 1000000 inclusive; zero and negative sizes fail.
        /// </summary>
        public static bool IsValidBufferSize(int bufferSize)
            => bufferSize > 0 && bufferSize <= 1_000_000;
    }

    /// <summary>
    /// Intervalles de mise à jour des graphiques (en ms)
    /// </summary>
    public static class ChartUpdateIntervals
    {
        /// <summary>
        /// At these intervals the orbit chart redraws 20 times per second (1000 / 50), the time
        /// chart 10 times, and the power meter once.
        /// </summary>
        public const int TIME_CHART = 100;
        public const int ORBIT_CHART = 50;
        public const int FFT_CHART = 200;
        public const int TREND_CHART = 500;
        public const int POWER_METER = 1000;
    }

    /// <summary>
    /// Valeurs par défaut pour les paramètres système
    /// </summary>
    public static class Defaults
    {
        public const int MAX_CHANNELS = 7;
        /// <summary>
        /// SAMPLE_RATE 2000 and BUFFER_SIZE 2000 both lie inside the ranges that Validation
        /// accepts.
        /// </summary>
        public const int SAMPLE_RATE = 2000;
        public const int SAMPLE_PER_CHANNEL = 2000;
        public const int BUFFER_SIZE = 2000;
        public const int BACKUP_FREQUENCY = 2000;
        public const int LOWER_FREQUENCY = 100;
        public const int UPPER_FREQUENCY = 1000;
        /// <summary>
        /// The default 700 lies between LOWER_FREQUENCY 100 and UPPER_FREQUENCY 1000.
        /// </summary>
        public const int FREQUENCY = 700;
        public const int ORDER = 4;

        // UI Defaults
        public const double MIN_WIDTH = 400;
        public const double MIN_HEIGHT = 100;
        public const double CHART_PADDING = 0;
        public const double X_POSITION = 0;
        public const double Y_POSITION = 0;
        /// <summary>
        /// The default width equals MIN_WIDTH, so a chart starts at its minimum width, while HEIGHT
        /// is twice MIN_HEIGHT.
        /// </summary>
        public const double WIDTH = 400;
        public const double HEIGHT = 200;
        public const int ZINDEX = 0;
        public const int SMAX_ROW_COUNT = 9;
    }

    /// <summary>
    /// Unités d'affichage utilisées dans les graphiques
    /// </summary>
    public static class DisplayUnits
    {
        public const string DEGREES = "°";
        /// <summary>
        /// Inside this class, unqualified RPM means this string, so the integer RPM of the outer
        /// class must be written ApplicationConstants.RPM here.
        /// </summary>
        public const string RPM = "RPM";
        public const string HZ = "Hz";
        public const string VOLTS = "Volt";
    }

    /// <summary>
    /// Types de canaux virtuels (id/channel) — nom de canal = constante, unité = DisplayUnits.
    /// </summary>
    public static class VirtualChannelTypes
    {
        /// <summary>
        /// SPEED_PREFIX, FREQUENCY_PREFIX, SMAX_PREFIX and B_ANGLE_PREFIX in the outer class are
        /// these type names followed by an underscore.
        /// </summary>
        public const string SPEED = "Speed";
        public const string FREQUENCY = "Frequency";
        public const string BALANCE_ANGLE = "BalanceAngle";
        public const string SMAX = "SMax";
        public const string POWER_METER = "PowerMeter";
    }
}
