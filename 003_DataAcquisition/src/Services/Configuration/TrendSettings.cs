using System.Collections.Generic;

namespace DataAcquisition.Services.Configuration
{
    /// <summary>
    /// Configuration des paramètres de tendance
    /// </summary>
    public class TrendSettings
    {
        /// <summary>
        /// Canaux de tendance par onglet
        /// </summary>
        public Dictionary<string, List<string>> TrendChannels { get; set; } = new();
    }
}
