/*
 * Carries chart data to the exporters. ChartExportData holds chart-level title, type, viewport
 * bounds and metadata, plus a list of ChannelExportData objects whose parallel Timestamps and
 * Values arrays are matched by index. TotalPoints is recomputed on every read as the sum of the
 * channels' Values lengths, with a null array counting as zero. ExportResult reports the outcome
 * through its two factory methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataAcquisition.Services.Export
{
    /// <summary>
    /// Données d'un graphique pour l'export
    /// </summary>
    public class ChartExportData
    {
        public string ChartTitle { get; set; }
        public string ChartType { get; set; }
        public string ChartId { get; set; }
        /// <summary>
        /// The viewport bounds use the same units as the channel Timestamps; the Excel export
        /// labels them as seconds and keeps samples with start &lt;= t &lt;= end.
        /// </summary>
        public double ViewportStart { get; set; }
        public double ViewportEnd { get; set; }
        public DateTime ExportTimestamp { get; set; }
        
        /// <summary>
        /// Données des canaux visibles
        /// </summary>
        public List<ChannelExportData> Channels { get; set; } = new List<ChannelExportData>();
        
        /// <summary>
        /// Métadonnées additionnelles (FFT, UFF58, orbit, etc.)
        /// </summary>
        public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();
        
        /// <summary>
        /// Nombre total de points à exporter
        /// </summary>
        public int TotalPoints => Channels.Sum(ch => ch.Values?.Length ?? 0);
    }

    /// <summary>
    /// Données d'un canal pour l'export
    /// </summary>
    public class ChannelExportData
    {
        public string Name { get; set; }
        public string Unit { get; set; }
        public string Color { get; set; }
        /// <summary>
        /// Must be sorted ascending for the Excel export's binary search, and element i pairs with
        /// Values[i].
        /// </summary>
        public double[] Timestamps { get; set; }
        public DateTime[] DateTimeTimestamps { get; set; }
        public double[] Values { get; set; }
        public double SampleRate { get; set; }
    }

    /// <summary>
    /// Résultat d'une opération d'export
    /// </summary>
    public class ExportResult
    {
        public bool Success { get; set; }
        public string FilePath { get; set; }
        public string ErrorMessage { get; set; }
        public int PointsExported { get; set; }
        
        /// <summary>
        /// Success result; ErrorMessage stays null.
        /// </summary>
        public static ExportResult Successful(string path, int points)
        {
            return new ExportResult 
            { 
                Success = true, 
                FilePath = path, 
                PointsExported = points 
            };
        }
        
        /// <summary>
        /// Failure result; FilePath stays null and PointsExported stays 0.
        /// </summary>
        public static ExportResult Failed(string error)
        {
            return new ExportResult 
            { 
                Success = false, 
                ErrorMessage = error 
            };
        }
    }
}
