/*
 * Holds the SMax rows: a new configuration always starts with nine rows numbered 1 to 9. Clone
 * deep-copies each row, so row edits on the copy stay local.
 */
using System.Collections.Generic;
using System.Linq;

namespace DataAcquisition.Services.Configuration
{
    /// <summary>
    /// Configuration SMax avec 9 rows
    /// </summary>
    public class SMaxConfig
    {
        public List<SMaxRowSettings> Rows { get; set; } = new();

        public SMaxConfig()
        {
            // Initialiser 9 rows (1-9)
            for (int i = 1; i <= 9; i++)
            {
                Rows.Add(new SMaxRowSettings { RowNumber = i });
            }
        }

        public SMaxConfig Clone()
        {
            var clone = new SMaxConfig();
            // new SMaxConfig() first builds nine default rows, which this line then replaces. A
            // null Rows on the source gives an empty list, not nine rows.
            clone.Rows = this.Rows?.Select(r => r.Clone()).ToList() ?? new List<SMaxRowSettings>();
            return clone;
        }
    }

    /// <summary>
    /// Configuration d'une row SMax (1-9)
    /// </summary>
    public class SMaxRowSettings
    {
        public int RowNumber { get; set; } // 1-9
        public bool IsActive { get; set; }
        public string ChannelX { get; set; }
        public string ChannelY { get; set; }

        public SMaxRowSettings Clone()
        {
            return new SMaxRowSettings
            {
                RowNumber = this.RowNumber,
                IsActive = this.IsActive,
                ChannelX = this.ChannelX,
                ChannelY = this.ChannelY
            };
        }
    }
}
