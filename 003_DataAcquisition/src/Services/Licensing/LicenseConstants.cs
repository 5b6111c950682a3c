/*
 * Holds the fixed licensing values: the two trial licence ids, the trial length in days, and the
 * catalogues of applications and features a licence can name. The licence service reads these
 * lists to decide what the trial enables, to word blocked messages and to turn a feature id into a
 * display name.
 */
namespace DataAcquisition.Services.Licensing
{
    /// <summary>The applications and features a licence can enable.</summary>
    public static class LicenseConstants
    {
        public const string TRIAL_LICENSE_ID = "TRIAL";
        public const string TRIAL_EXPIRED_LICENSE_ID = "TRIAL_EXPIRED";
        public const int TRIAL_DAYS = 15;

        public sealed record ApplicationDefinition(string Id, string DisplayName, string Description, string Color, bool IsDeveloped);

        public sealed record FeatureDefinition(string Id, string DisplayName, string Category);

        public static readonly ApplicationDefinition[] ALL_APPLICATIONS =
        {
            new("App.DataAcquisition", "Data Acquisition", "Live acquisition, charts and recording of vibration test benches", "#1976D2", true),
            new("App.DataAnalysis", "Data Analysis", "Analysis of recorded measurements", "#388E3C", false),
            new("App.SCADA", "SCADA", "Supervision of the test benches", "#F57C00", false),
        };

        /// <summary>
        /// During the trial, only the ids listed here are enabled. A feature id missing from this
        /// list has no display name, and GetFeatureDisplayName answers the id itself.
        /// </summary>
        public static readonly FeatureDefinition[] ALL_FEATURES =
        {
            new("DataAcquisition", "Acquisition de données", "Acquisition"),
        };
    }
}
