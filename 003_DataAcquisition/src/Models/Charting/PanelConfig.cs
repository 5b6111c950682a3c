/*
 * Describes one panel of chart configurations, with a new GUID string as id and a grid shape
 * defaulting to two rows by two columns.
 */
using System;
using System.Collections.Generic;

namespace DataAcquisition.Models.Charting
{
    /// <summary>
    /// Configuration d'un panel de charts
    /// </summary>
    public class PanelConfig
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Title { get; set; }
        public List<ChartConfig> Charts { get; set; } = new List<ChartConfig>();
        public int Rows { get; set; } = 2;
        public int Columns { get; set; } = 2;
    }
}
