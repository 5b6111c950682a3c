using System;

namespace DataAcquisition.Helpers
{
    /// <summary>
    /// Utilitaire pour la conversion et le formatage des temps
    /// </summary>
    public static class TimeHelper
    {
        /// <summary>
        /// Convertit un DateTime en CTime (ChartDirector time)
        /// </summary>
        public static double DateTimeToCTime(DateTime dt)
        {
            // Both overloads leave the conversion entirely to ChartDirector.
            return ChartDirector.Chart.CTime(dt);
        }
        
        /// <summary>
        /// Convertit un tableau de DateTime en CTime
        /// </summary>
        public static double[] DateTimeToCTime(DateTime[] dt)
        {
            return ChartDirector.Chart.CTime(dt);
        }

        /// <summary>
        /// Epoque Unix (UTC) pour la conversion CTime -> DateTime.
        /// ChartDirector CTime = secondes depuis 1970-01-01 00:00:00 UTC.
        /// </summary>
        private static readonly DateTime UnixEpochUtc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Convertit un CTime ChartDirector en DateTime UTC
        /// </summary>
        public static DateTime CTimeToDateTimeUtc(double ctime)
        {
            // Assumes CTime counts seconds from the Unix epoch in UTC, as the field's summary
            // states; a value out of DateTime range throws.
            return UnixEpochUtc.AddSeconds(ctime);
        }

        /// <summary>
        /// Convertit un CTime ChartDirector en DateTime local
        /// </summary>
        public static DateTime CTimeToDateTimeLocal(double ctime)
        {
            // Converted with the machine's current time zone rules, so the result depends on where
            // the display runs.
            return UnixEpochUtc.AddSeconds(ctime).ToLocalTime();
        }

        /// <summary>
        /// Formate un CTime en heure locale (HH:mm:ss.fff)
        /// </summary>
        public static string FormatCTimeAsLocalTime(double ctime)
        {
            try
            {
                DateTime localTime = CTimeToDateTimeLocal(ctime);
                return localTime.ToString("HH:mm:ss.fff");
            }
            catch
            {
                // When the value is out of range the raw number is shown with three decimals
                // instead of a time.
                return $"{ctime:F3} s";
            }
        }

        /// <summary>
        /// Formate un CTime en date et heure locale (yyyy-MM-dd HH:mm:ss)
        /// </summary>
        public static string FormatCTimeAsDateTime(double ctime)
        {
            try
            {
                DateTime localTime = CTimeToDateTimeLocal(ctime);
                return localTime.ToString("yyyy-MM-dd HH:mm:ss");
            }
            catch
            {
                return $"{ctime:F3} s";
            }
        }

        /// <summary>
        /// Formate un delta en secondes en format lisible (s, ms, min, h)
        /// </summary>
        public static string FormatDeltaSeconds(double seconds)
        {
            double absSeconds = Math.Abs(seconds);

            // The sign is dropped, so -0.25 and 0.25 both give "250 ms".
            if (absSeconds < 1.0)
            {
                return $"{absSeconds * 1000.0:F0} ms";
            }
            else if (absSeconds < 60.0)
            {
                return $"{absSeconds:F3} s";
            }
            else if (absSeconds < 3600.0)
            {
                // Example: 90 s gives "1.50 min"; 7200 s gives "2.000 h" in the next branch.
                return $"{absSeconds / 60.0:F2} min";
            }
            else
            {
                return $"{absSeconds / 3600.0:F3} h";
            }
        }

        /// <summary>
        /// Formate un delta de CTime en format lisible (s → ms → min → h)
        /// Utilisé pour les annotations du mode Snapshot (cinématique)
        /// </summary>
        public static string FormatDeltaCTime(double deltaCTime)
        {
            // CTime is in seconds since epoch, delta is still in seconds
            return $"Δt = {FormatDeltaSeconds(Math.Abs(deltaCTime))}";
        }

        /// <summary>
        /// Formate une fréquence en Hz
        /// </summary>
        public static string FormatHz(double hz)
        {
            double absHz = Math.Abs(hz);
            // The unit is picked by magnitude but the sign is kept in the value, so -1500 gives
            // "-1.500 kHz".
            if (absHz >= 1000.0)
            {
                return $"{hz / 1000.0:F3} kHz";
            }
            else if (absHz >= 1.0)
            {
                return $"{hz:F2} Hz";
            }
            else
            {
                // Values below 1 Hz get four decimals so a small frequency such as 0.0125 Hz still
                // shows.
                return $"{hz:F4} Hz";
            }
        }

        /// <summary>
        /// Formate un delta de fréquence
        /// </summary>
        public static string FormatDeltaHz(double deltaHz)
        {
            // The absolute value is passed, so a delta never prints a minus sign.
            return $"Δf = {FormatHz(Math.Abs(deltaHz))}";
        }
    }
}
