/*
 * Settings for one chart: its type, channel names, buffer size, refresh timing, title, Y range,
 * scaling and pause flags, and extra named parameters.
 */
using System;
using System.Collections.Generic;

namespace DataAcquisition.Models.Charting
{
    /// <summary>
    /// Configuration complète d'un chart
    /// </summary>
    public class ChartConfig
    {
        /// <summary>
        /// Each instance gets a new GUID string unless another id is assigned.
        /// </summary>
        public string ChartId { get; set; } = Guid.NewGuid().ToString();
        public ChartType ChartType { get; set; }
        public List<string> Channels { get; set; } = new List<string>();
        public int BufferSize { get; set; } = 5000;
        public double RefreshRate { get; set; } = 30.0;

        /// <summary>Refresh live du chart en millisecondes (défaut 50ms = 20 fps)</summary>
        public int UpdateRateMs { get; set; } = 50; 
        public string Title { get; set; }
        public double YMin { get; set; } = -10.0;
        public double YMax { get; set; } = 10.0;
        public bool AutoScale { get; set; } = true;
        public bool IsPaused { get; set; } = false;
        /// <summary>
        /// Values are stored as object, so readers must cast each entry to its expected type.
        /// </summary>
        public Dictionary<string, object> Parameters { get; set; } = new Dictionary<string, object>();
    }
}
