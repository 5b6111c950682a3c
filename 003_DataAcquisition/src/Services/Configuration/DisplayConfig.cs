/*
 * Settings for the Display page with their defaults. Clone copies all five values; they are
 * strings or value types, so the copy shares nothing mutable with the original.
 */
namespace DataAcquisition.Services.Configuration
{
    /// <summary>
    /// Configuration pour la page Display
    /// </summary>
    public class DisplayConfig
    {
        public string Language { get; set; } = "en-US";
        public string Theme { get; set; } = "Light";
        public int RefreshRate { get; set; } = 30; // Hz
        public bool ShowGrid { get; set; } = true;
        public string Units { get; set; } = "Metric";

        public DisplayConfig Clone()
        {
            return new DisplayConfig
            {
                Language = this.Language,
                Theme = this.Theme,
                RefreshRate = this.RefreshRate,
                ShowGrid = this.ShowGrid,
                Units = this.Units
            };
        }
    }
}
