/*
 * Writes a chart's channel data to an .xlsx workbook with ClosedXML. The first sheet has one row
 * per distinct timestamp inside the viewport and one column per channel. The second sheet holds
 * chart metadata and each channel's min, max, mean and sample count over the same viewport.
 * ExportToExcel builds both sheets, saves the file, and turns any exception into a failed
 * ExportResult instead of throwing. Channel values are aligned on the shared time axis by linear
 * interpolation between neighbouring samples, and header fills are lightened from each channel's
 * hex colour.
 */
using ChartDirector;
using ClosedXML.Excel;
using DataAcquisition.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataAcquisition.Services.Export
{
    /// <summary>
    /// Service d'export des données de chart vers Excel
    /// </summary>
    public class ChartExcelExportService
    {
        /// <summary>
        /// Exporte les données visibles vers un fichier Excel
        /// </summary>
        public ExportResult ExportToExcel(
            ChartExportData exportData,
            string filePath)
        {
            // A null export or an empty channel list returns a failure before any workbook is
            // built or the file path is touched.
            if (exportData == null || !exportData.Channels.Any())
            {
                return ExportResult.Failed("Aucune donnée à exporter");
            }

            // Any exception from building or saving, such as a path that cannot be written, is
            // logged and returned as a failed result that carries the exception message.
            try
            {
                using (var workbook = new XLWorkbook())
                {
                    // Feuille 1 : Données
                    var dataSheet = workbook.Worksheets.Add("Données");
                    WriteDataSheet(dataSheet, exportData);

                    // Feuille 2 : Informations
                    var infoSheet = workbook.Worksheets.Add("Informations");
                    WriteInfoSheet(infoSheet, exportData);

                    // Sauvegarder
                    workbook.SaveAs(filePath);
                }

                DebugHelper.Log(DebugLevel.Info, nameof(ChartExcelExportService),
                    $"✅ Export Excel réussi: {filePath}", nameof(ExportToExcel));

                // The reported count is TotalPoints, which adds up every channel's full Values
                // array, not only the samples inside the viewport.
                return ExportResult.Successful(filePath, exportData.TotalPoints);
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(ChartExcelExportService), ex,
                    $"Erreur export Excel");
                return ExportResult.Failed($"Erreur: {ex.Message}");
            }
        }

        /// <summary>
        /// Écrit les données dans la feuille principale
        /// </summary>
        private void WriteDataSheet(
            IXLWorksheet sheet,
            ChartExportData exportData)
        {
            // Column 1 holds the timestamp, and the channel at position n of exportData.Channels
            // goes in column n + 2, so the header loop and the row loop must walk the channels in
            // the same order.
            int col = 1;

            // En-tête : Timestamp
            var timestampHeader = sheet.Cell(1, col);
            timestampHeader.Value = "Timestamp";
            timestampHeader.Style.Font.Bold = true;
            timestampHeader.Style.Fill.BackgroundColor = XLColor.LightBlue;
            col++;

            // En-têtes : Canaux
            foreach (var channel in exportData.Channels)
            {
                // The header is the bare name when the unit is null or empty, and otherwise the
                // name followed by the unit in parentheses, for example "Speed (rpm)".
                string header = string.IsNullOrEmpty(channel.Unit) 
                    ? channel.Name 
                    : $"{channel.Name} ({channel.Unit})";

                var channelHeader = sheet.Cell(1, col);
                channelHeader.Value = header;
                channelHeader.Style.Font.Bold = true;
                
                // Couleur selon canal
                var color = ColorFromHex(channel.Color);
                // The fill is a lightened form of the channel colour, or light grey when the
                // colour is missing or cannot be parsed.
                channelHeader.Style.Fill.BackgroundColor = color;
                
                col++;
            }

            // Données : Consolider tous les timestamps visibles
            var allTimestamps = exportData.Channels
                .Where(ch => ch.Timestamps != null)
                .SelectMany(ch => ch.Timestamps)
                .Where(t => t >= exportData.ViewportStart && t <= exportData.ViewportEnd)
                .Distinct()
                .OrderBy(t => t)
                .ToList();

            // Écrire les lignes
            int row = 2;
            // The rows come from the union of every channel's timestamps within [ViewportStart,
            // ViewportEnd], bounds included, with duplicates removed and the result sorted, so
            // each row is one instant shared by all columns; channels with null Timestamps add no
            // times.
            foreach (var timestamp in allTimestamps)
            {
                // Each row restarts at column 1; the timestamp is written as text after
                // Chart.NTime converts the numeric chart time to a DateTime, formatted to
                // milliseconds.
                col = 1;

                // Timestamp
                sheet.Cell(row, col).Value = 
                    Chart.NTime(timestamp).ToString("yyyy-MM-dd HH:mm:ss.fff");
                col++;

                // Valeurs pour chaque canal
                foreach (var channel in exportData.Channels)
                {
                    // An exact sample match is used as it is, a time between two samples is
                    // interpolated, and a time before the channel's first or after its last sample
                    // gives null, so a channel that covers only part of the viewport leaves blank
                    // cells at the ends.
                    double? value = GetInterpolatedValue(channel, timestamp);
                    
                    var valueCell = sheet.Cell(row, col);
                    // Numeric cells show six decimals; missing values are written as empty
                    // strings, so every row still has one cell per channel.
                    if (value.HasValue)
                    {
                        valueCell.Value = value.Value;
                        valueCell.Style.NumberFormat.Format = "0.000000";
                    }
                    else
                    {
                        valueCell.Value = "";
                    }
                    
                    col++;
                }

                row++;
            }

            // Formater les colonnes
            sheet.Columns().AdjustToContents();
            
            // Geler la première ligne
            sheet.SheetView.FreezeRows(1);

            // Ajouter un filtre automatique
            if (row > 2 && exportData.Channels.Count > 0)
            {
                // After the loop, row is one past the last data row, so the filter spans rows 1 to
                // row - 1 and columns 1 to Channels.Count + 1. For example, 3 timestamps and 2
                // channels give rows 1–4 and columns 1–3. The row > 2 test skips the filter when
                // no data row was written.
                var range = sheet.Range(1, 1, row - 1, exportData.Channels.Count + 1);
                range.SetAutoFilter();
            }
        }

        /// <summary>
        /// Écrit les informations dans la feuille d'info
        /// </summary>
        private void WriteInfoSheet(
            IXLWorksheet sheet,
            ChartExportData exportData)
        {
            int row = 1;

            // Titre
            var titleCell = sheet.Cell(row, 1);
            titleCell.Value = "Informations d'export";
            titleCell.Style.Font.Bold = true;
            titleCell.Style.Font.FontSize = 14;
            // The title sits in row 1; adding 2 leaves row 2 blank before the metadata block.
            row += 2;

            // Métadonnées du graphique
            WriteInfoRow(sheet, ref row, "Titre du graphique", exportData.ChartTitle);
            WriteInfoRow(sheet, ref row, "Type de graphique", exportData.ChartType);
            WriteInfoRow(sheet, ref row, "Date d'export",
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            // A blank row separates the metadata group from the period group.
            row++;

            // Période
            WriteInfoRow(sheet, ref row, "Début viewport (s)",
                $"{exportData.ViewportStart:F6}");
            WriteInfoRow(sheet, ref row, "Fin viewport (s)",
                $"{exportData.ViewportEnd:F6}");
            // The duration is ViewportEnd minus ViewportStart, written as text with six decimals
            // like the two bounds above it.
            WriteInfoRow(sheet, ref row, "Durée (s)",
                $"{(exportData.ViewportEnd - exportData.ViewportStart):F6}");
            row++;

            // Canaux
            WriteInfoRow(sheet, ref row, "Nombre de canaux",
                exportData.Channels.Count.ToString());
            // "N0" adds group separators from the current culture; like the count in the result,
            // this total covers the full arrays, not just the viewport.
            WriteInfoRow(sheet, ref row, "Points totaux",
                exportData.TotalPoints.ToString("N0"));
            row += 2;

            // Statistiques par canal
            var statsHeader = sheet.Cell(row, 1);
            statsHeader.Value = "Détails des canaux";
            statsHeader.Style.Font.Bold = true;
            row++;

            // En-têtes colonnes
            string[] headers = { "Nom", "Unité", "Min", "Max", "Moyenne", "Points" };
            for (int i = 0; i < headers.Length; i++)
            {
                var cell = sheet.Cell(row, i + 1);
                cell.Value = headers[i];
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.LightGray;
            }
            row++;

            // Données stats
            foreach (var channel in exportData.Channels)
            {
                // Statistics use only samples inside the viewport that have finite values, so a
                // NaN or infinite sample does not skew Min, Max or Average.
                var visibleValues = GetVisibleValues(channel,
                    exportData.ViewportStart, exportData.ViewportEnd);

                sheet.Cell(row, 1).Value = channel.Name;
                // A null unit shows as "-"; an empty unit is written as an empty cell.
                sheet.Cell(row, 2).Value = channel.Unit ?? "-";

                // A channel with no finite visible samples gets a row with only its name and unit,
                // because Min, Max and Average throw on an empty list.
                if (visibleValues.Any())
                {
                    sheet.Cell(row, 3).Value = visibleValues.Min();
                    sheet.Cell(row, 3).Style.NumberFormat.Format = "0.000000";

                    sheet.Cell(row, 4).Value = visibleValues.Max();
                    sheet.Cell(row, 4).Style.NumberFormat.Format = "0.000000";

                    sheet.Cell(row, 5).Value = visibleValues.Average();
                    sheet.Cell(row, 5).Style.NumberFormat.Format = "0.000000";

                    sheet.Cell(row, 6).Value = visibleValues.Count;
                }

                row++;
            }

            sheet.Columns().AdjustToContents();
        }

        /// <summary>
        /// Ajoute une ligne d'information
        /// </summary>
        private void WriteInfoRow(IXLWorksheet sheet, ref int row, 
            string label, string value)
        {
            // The label goes in bold in column A and the value in column B; because row is passed
            // by ref, each call moves the caller's counter down one row.
            sheet.Cell(row, 1).Value = label;
            sheet.Cell(row, 1).Style.Font.Bold = true;
            
            sheet.Cell(row, 2).Value = value;
            
            row++;
        }

        /// <summary>
        /// Trouve la valeur interpolée à un timestamp donné
        /// </summary>
        private double? GetInterpolatedValue(ChannelExportData channel, double timestamp)
        {
            // Null arrays or an empty Timestamps array give null, which the data sheet writes as
            // an empty cell.
            if (channel.Timestamps == null || channel.Values == null || 
                channel.Timestamps.Length == 0)
                return null;

            // Recherche binaire du timestamp
            int index = Array.BinarySearch(channel.Timestamps, timestamp);
            
            // Array.BinarySearch requires Timestamps to be sorted ascending; a non-negative result
            // is an exact hit, and its value is returned without interpolation.
            if (index >= 0)
            {
                return channel.Values[index];
            }
            
            // Point d'insertion
            index = ~index;
            // The complement of a negative result is the insertion point: 0 means the time comes
            // before the first sample and Length means it comes after the last, and both return
            // null instead of extrapolating.
            if (index == 0 || index >= channel.Timestamps.Length)
                return null;
            
            // Interpolation linéaire
            double t0 = channel.Timestamps[index - 1];
            double t1 = channel.Timestamps[index];
            double v0 = channel.Values[index - 1];
            double v1 = channel.Values[index];
            
            // Worked example: timestamps {0, 1, 2}, values {10, 20, 30} and time 1.5 give
            // insertion point 2, so t0 = 1, t1 = 2, v0 = 20, v1 = 30, factor = 0.5 and the result
            // is 25.
            double factor = (timestamp - t0) / (t1 - t0);
            return v0 + factor * (v1 - v0);
        }

        /// <summary>
        /// Récupère les valeurs visibles d'un canal
        /// </summary>
        private List<double> GetVisibleValues(ChannelExportData channel, 
            double start, double end)
        {
            var visibleValues = new List<double>();
            
            if (channel.Timestamps == null || channel.Values == null)
                return visibleValues;
            
            // The loop stops at the shorter of the two arrays, so timestamps or values without a
            // partner are ignored; both viewport bounds are inclusive.
            for (int i = 0; i < channel.Timestamps.Length && i < channel.Values.Length; i++)
            {
                if (channel.Timestamps[i] >= start && channel.Timestamps[i] <= end)
                {
                    if (!double.IsNaN(channel.Values[i]) && 
                        !double.IsInfinity(channel.Values[i]))
                    {
                        visibleValues.Add(channel.Values[i]);
                    }
                }
            }
            
            return visibleValues;
        }

        /// <summary>
        /// Convertit une couleur hex en XLColor
        /// </summary>
        private XLColor ColorFromHex(string? hex)
        {
            try
            {
                // A null or empty colour falls back to light grey.
                if (string.IsNullOrEmpty(hex)) return XLColor.LightGray;
                
                // Leading '#' characters are removed, so "#FF8000" and "FF8000" parse the same
                // way; lengths other than 6 or 8 fall through to grey.
                hex = hex.TrimStart('#');
                if (hex.Length == 6)
                {
                    // Each pair is read as hexadecimal and then mixed with two parts white by (c +
                    // 510) / 3, which keeps every component between 170 and 255: 0 becomes 170,
                    // 128 becomes 212 and 255 stays 255.
                    int r = Convert.ToInt32(hex.Substring(0, 2), 16);
                    int g = Convert.ToInt32(hex.Substring(2, 2), 16);
                    int b = Convert.ToInt32(hex.Substring(4, 2), 16);
                    
                    // Convertir en couleur claire pour fond
                    r = (r + 510) / 3;
                    g = (g + 510) / 3;
                    b = (b + 510) / 3;
                    
                    return XLColor.FromArgb(r, g, b);
                }
                else if (hex.Length == 8) // AARRGGBB
                {
                    // With eight characters the first pair is alpha, which is kept unchanged while
                    // red, green and blue are lightened the same way.
                    int a = Convert.ToInt32(hex.Substring(0, 2), 16);
                    int r = Convert.ToInt32(hex.Substring(2, 2), 16);
                    int g = Convert.ToInt32(hex.Substring(4, 2), 16);
                    int b = Convert.ToInt32(hex.Substring(6, 2), 16);
                    
                    r = (r + 510) / 3;
                    g = (g + 510) / 3;
                    b = (b + 510) / 3;
                    
                    return XLColor.FromArgb(a, r, g, b);
                }
            }
            catch { }
            
            // Reached for unsupported lengths and, through the empty catch, for any pair that is
            // not valid hex and makes Convert.ToInt32 throw.
            return XLColor.LightGray;
        }
    }
}
