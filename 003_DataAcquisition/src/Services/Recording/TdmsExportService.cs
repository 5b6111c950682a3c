/*
 * Reads a TDMS file into memory and writes the selected channel groups either as worksheets of one
 * .xlsx workbook, as one CSV file per group, or both, all next to the source file. ExportAsync
 * runs three steps in order on background tasks: read, Excel, CSV. It reports fixed progress
 * percentages through ProgressChanged between the steps. ReadTdmsGroups turns each kept group into
 * a TdmsSheetData of named value columns. The "Raw Signals" group is read waveform by waveform so
 * that one shared list of per-sample timestamps can be built, or interpolated from the batch
 * "Timestamp" channel. Both writers read the same in-memory data and put that timestamp list first
 * as an extra column.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ClosedXML.Excel;
using NationalInstruments;
using NationalInstruments.Tdms;
using DataAcquisition.Helpers;

namespace DataAcquisition.Services.Recording
{
    /// <summary>
    /// Exporte un fichier TDMS vers Excel (.xlsx) et/ou CSV (.csv).
    ///
    /// Pour le groupe "Raw Signals", une colonne Timestamp est injectée :
    /// - timestamps absolus issus de PrecisionTiming des AnalogWaveform ;
    /// - fallback : interpolation depuis les timestamps de batch du canal
    ///   "Timestamp", avec un sampleRate recalculé depuis les deux premiers.
    /// </summary>
    public class TdmsExportService
    {
        /// <summary>
        /// Raised with 0, 30, 65 (only when Excel is exported), 90 (only when CSV is exported) and
        /// 100. Handlers run inline inside RaiseProgress, before the message is logged.
        /// </summary>
        public event EventHandler<TdmsExportProgressEventArgs> ProgressChanged;

        /// <summary>
        /// A missing source file throws before anything else. A null config, or one with both
        /// formats off, returns without raising any progress or writing any file.
        /// </summary>
        public async Task ExportAsync(string tdmsFilePath, TdmsExportConfig config)
        {
            if (!File.Exists(tdmsFilePath))
                throw new FileNotFoundException($"TDMS file not found: {tdmsFilePath}");

            // The null check must come first, because the flag checks would dereference config.
            if (config == null || (!config.ExportExcel && !config.ExportCsv)) return;

            // Output names derive from the source name, e.g. run1.tdms gives run1.xlsx and
            // run1_Raw_Signals.csv in the same folder.
            string dir = Path.GetDirectoryName(tdmsFilePath);
            string baseName = Path.GetFileNameWithoutExtension(tdmsFilePath);

            // The whole file is read into memory before any writing starts, so both writers share
            // one TdmsExportData.
            RaiseProgress(0, "Reading TDMS file...");

            // Passe 1 : lire les données TDMS en mémoire
            TdmsExportData data = await Task.Run(() => ReadTdmsGroups(tdmsFilePath, config));

            RaiseProgress(30, "Converting...");

            // Passe 2 et 3 : écrire Excel puis CSV selon la configuration
            if (config.ExportExcel)
            {
                string excelPath = Path.Combine(dir, baseName + ".xlsx");
                // The workbook is built in memory and saved once at the end of WriteExcel.
                await Task.Run(() => WriteExcel(data, excelPath));
                RaiseProgress(65, $"Excel saved: {Path.GetFileName(excelPath)}");
            }

            if (config.ExportCsv)
            {
                // Each group gets its own CSV file. Existing files with the same name are
                // overwritten, because the StreamWriter is opened without append.
                await Task.Run(() => WriteCsvFiles(data, dir, baseName));
                RaiseProgress(90, "CSV files saved");
            }

            RaiseProgress(100, "Export complete");
        }

        // ── Lecture TDMS ────────────────────────────────────────────────────

        private TdmsExportData ReadTdmsGroups(string tdmsFilePath, TdmsExportConfig config)
        {
            var result = new TdmsExportData();

            // The file is opened read-only. The using block closes it once all groups have been
            // copied into plain lists.
            var tdmsOpts = new TdmsFileOptions { Access = TdmsFileAccess.Read };
            using (var tdmsFile = new TdmsFile(tdmsFilePath, tdmsOpts))
            {
                tdmsFile.Open();

                foreach (ITdmsContainerObject item in tdmsFile.GetChannelGroups())
                {
                    var group = (TdmsChannelGroup)item;
                    string gn = group.Name;

                    // Only these four group names can be filtered out. Groups with any other name
                    // are always exported.
                    if (gn == "Statistics" && !config.IncludeStatistics) continue;
                    if (gn == "Harmonics" && !config.IncludeHarmonics) continue;
                    if (gn == "Virtual Channels" && !config.IncludeVirtualChannels) continue;
                    if (gn == "Raw Signals" && !config.IncludeRawSignals) continue;

                    var sheet = new TdmsSheetData { GroupName = gn };

                    // Raw Signals needs waveform timing, so it uses its own reader. Every other
                    // group goes channel by channel through ReadChannelData.
                    if (gn == "Raw Signals")
                    {
                        ReadRawSignalsGroup(group, sheet);
                    }
                    else
                    {
                        foreach (ITdmsContainerObject chanItem in group.GetChannels())
                        {
                            var channel = (TdmsChannel)chanItem;
                            var values = ReadChannelData(channel, gn, channel.Name);

                            // Channels that yield no values are left out. A repeated channel name
                            // would replace the earlier column, because the indexer assigns.
                            if (values != null && values.Count > 0)
                                sheet.Columns[channel.Name] = values;
                        }
                    }

                    // Groups that produced no data are dropped, so they create neither a worksheet
                    // nor a CSV file.
                    if (sheet.Columns.Count > 0 || sheet.ReconstructedTimestamps != null)
                        result.Sheets.Add(sheet);
                }
            }

            return result;
        }

        /// <summary>
        /// Lit les canaux raw signals via GetData&lt;AnalogWaveform&lt;double&gt;&gt;()
        /// pour récupérer les timestamps PrecisionTiming (représente l'INSTANT du
        /// premier échantillon du waveform, pas la fin comme l'indique la doc C#).
        ///
        /// Tous les signaux d'un même batch partagent des timestamps identiques
        /// (même heure de démarrage + même sampleInterval) — on prend donc les
        /// timestamps du premier canal lu comme référence pour tous les suivants.
        ///
        /// Fallback si aucun AnalogWaveform disponible : on interpole les
        /// timestamps à partir du timestamp stocké dans le canal Timestamp.
        /// </summary>
        private void ReadRawSignalsGroup(TdmsChannelGroup group,
                                         TdmsSheetData sheet)
        {
            // Holds the timestamps of the first channel that had PrecisionTiming. That list is
            // reused as the single timestamp column for the whole group.
            List<DateTime> sharedTimestamps = null;

            foreach (ITdmsContainerObject item in group.GetChannels())
            {
                var channel = (TdmsChannel)item;
                string name = channel.Name;
                // The batch Timestamp channel is not exported as a column here.
                // BuildTimestampsFromBatch reads it only when no waveform timing was found.
                if (name == "Timestamp") continue;

                var values = new List<object>();
                var timestamps = new List<DateTime>();

                try
                {
                    // AnalogWaveform<double>[] → PrecisionTiming.TimeStamp
                    AnalogWaveform<double>[] waveforms =
                        channel.GetData<AnalogWaveform<double>>();

                    // Counted only for the log line. A channel can hold several waveforms, and
                    // their samples are appended in order.
                    int waveformCount = 0;
                    foreach (AnalogWaveform<double> wave in waveforms)
                    {
                        waveformCount++;
                        int n = wave.SampleCount;

                        if (wave.PrecisionTiming != null)
                        {
                            // TimeStamp = INSTANT DU PREMIER ÉCHANTILLON (pas la fin,
                            // contrairement à la doc C#). Les échantillons suivants
                            // sont espacés de SampleInterval.
                            DateTime firstSampleInstant = wave.PrecisionTiming.TimeStamp.ToDateTime();
                            // The cast truncates toward zero. For example, a 1 ms interval gives
                            // exactly 10 000 ticks, but a 1/48 000 s interval (208.33 ticks)
                            // becomes 208.
                            long ticksPerSample = (long)(wave.PrecisionTiming.SampleInterval.TotalSeconds * 1e7);

                            // Each sample time is computed as an offset from the first sample
                            // rather than by repeated addition, so rounding does not build up
                            // inside a waveform.
                            for (int i = 0; i < n; i++)
                            {
                                timestamps.Add(firstSampleInstant.AddTicks(ticksPerSample * i));
                                values.Add(wave.Samples[i].Value);
                            }
                        }
                        else
                        {
                            // Pas de timestamp pour ce waveform — samples seuls
                            foreach (var s in wave.Samples)
                                values.Add(s.Value);
                        }
                    }

                    // Waveforms without PrecisionTiming add values but no timestamps, so a
                    // channel's timestamps can be shorter than its values.
                    if (values.Count > 0)
                    {
                        // Columns of the sheet are in the order the channels are read. The
                        // Timestamp column is not among them.
                        sheet.Columns[name] = values;

                        // Retient les timestamps du premier canal qui en a
                        if (sharedTimestamps == null && timestamps.Count > 0)
                            sharedTimestamps = timestamps;

                        DebugHelper.Log(DebugLevel.Info, "TdmsExportService",
                            $"Raw '{name}': {values.Count} samples | {waveformCount} waveforms | " +
                            $"{timestamps.Count} timestamps [PrecisionTiming]");
                        // On success the double[] fallback below is skipped. It runs only when the
                        // waveform read threw or returned no samples.
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    // The failure is only logged, and control falls through to the plain double
                    // read of the same channel.
                    DebugHelper.Log(DebugLevel.Warning, "TdmsExportService",
                        $"Raw '{name}' AnalogWaveform échoué: {ex.Message} — essai double[]");
                }

                // Fallback samples sans timestamp
                try
                {
                    // This path yields values without timing, so it never feeds sharedTimestamps.
                    foreach (double d in channel.GetData<double>())
                        values.Add(d);

                    if (values.Count > 0)
                    {
                        sheet.Columns[name] = values;
                        DebugHelper.Log(DebugLevel.Info, "TdmsExportService",
                            $"Raw '{name}': {values.Count} samples [double[] fallback — pas de timestamps]");
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    DebugHelper.Log(DebugLevel.Warning, "TdmsExportService",
                        $"Raw '{name}' double[] échoué: {ex.Message}");
                }

                // Reached only when both reads gave nothing. The channel then gets no column.
                DebugHelper.Log(DebugLevel.Error, "TdmsExportService",
                    $"Raw '{name}': aucune donnée lue");
            }

            // Passe 2 : si aucun timestamp récupéré via PrecisionTiming,
            // interpoler depuis le canal Timestamp (un timestamp par batch)
            if (sharedTimestamps == null)
            {
                // Interpolation is used only when no channel at all had PrecisionTiming. It never
                // mixes with waveform timestamps.
                DebugHelper.Log(DebugLevel.Warning, "TdmsExportService",
                    "Raw Signals: PrecisionTiming indisponible — interpolation depuis Timestamp de batch");
                sharedTimestamps = BuildTimestampsFromBatch(group, sheet);
            }

            // May be null when both sources failed. The writers then add no Timestamp column.
            sheet.ReconstructedTimestamps = sharedTimestamps;

            if (sharedTimestamps != null)
                DebugHelper.Log(DebugLevel.Info, "TdmsExportService",
                    $"Raw Signals: {sharedTimestamps.Count} timestamps reconstruits au total");
        }

        /// <summary>
        /// Fallback : reconstruit les timestamps en interpolant entre les
        /// timestamps de batch stockés dans le canal "Timestamp".
        /// Chaque batch est espacé de (nSamples / sampleRate).
        /// Les timestamps intermediaires sont calcules en ticks directement
        /// pour eviter la perte de precision de TotalSeconds (double -> DateTime.AddSeconds).
        /// </summary>
        private List<DateTime> BuildTimestampsFromBatch(TdmsChannelGroup group,
                                                        TdmsSheetData sheet)
        {
            // 1. Lire les timestamps de batch depuis le canal "Timestamp"
            List<DateTime> batchTimestamps = null;
            // Only the first channel named Timestamp is read. Read errors are logged and lead to a
            // null result.
            try
            {
                foreach (ITdmsContainerObject item in group.GetChannels())
                {
                    var channel = (TdmsChannel)item;
                    if (channel.Name != "Timestamp") continue;
                    batchTimestamps = channel.GetData<DateTime>().ToList();
                    break;
                }
            }
            catch (Exception ex)
            {
                DebugHelper.Log(DebugLevel.Warning, "TdmsExportService",
                    $"Lecture Timestamp batch échouée: {ex.Message}");
            }

            // Without batch times nothing can be interpolated, so null tells ReadRawSignalsGroup
            // there is no timestamp column.
            if (batchTimestamps == null || batchTimestamps.Count == 0)
                return null;

            // 2. Nombre total de samples (première colonne disponible)
            List<object> firstCol = sheet.Columns.Values.FirstOrDefault();
            // The sample total is taken from the first column enumerated in the dictionary only.
            // Other columns may differ in length.
            if (firstCol == null || firstCol.Count == 0) return null;

            int totalSamples = firstCol.Count;
            int nBatches = batchTimestamps.Count;
            // This is integer division. For example, 10 055 samples over 10 batches gives 1 005
            // per batch, with 5 left for the tail step below.
            int samplesPerBatch = totalSamples / nBatches;

            // 3. Calculer sampleRate depuis les deux premiers timestamps si possible
            double sampleRate = 0;
            // At least two batches are needed. A single batch gives no interval and so leads to a
            // null result.
            if (nBatches >= 2 && samplesPerBatch > 0)
            {
                // The rate assumes batches follow each other without gaps. For example, 1 005
                // samples with batches 0.1005 s apart give 10 000 Hz.
                double intervalSec = (batchTimestamps[1] - batchTimestamps[0]).TotalSeconds;
                if (intervalSec > 0)
                    sampleRate = samplesPerBatch / intervalSec;
            }

            // This also covers equal or decreasing first two batch times, where intervalSec is not
            // positive.
            if (sampleRate <= 0)
            {
                DebugHelper.Log(DebugLevel.Warning, "TdmsExportService",
                    "Impossible de calculer sampleRate — timestamps non reconstruits");
                return null;
            }

            DebugHelper.Log(DebugLevel.Info, "TdmsExportService",
                $"Interpolation: {nBatches} batches × {samplesPerBatch} samples @ {sampleRate:F0} Hz");

            // 4. Interpoler par ticks (meme raison que ci-dessus : eviter TotalSeconds)
            long ticksPerSample = (long)(TimeSpan.TicksPerSecond / sampleRate);
            // With 10 000 Hz, ticksPerSample is 10 000 000 / 10 000 = 1 000 ticks, which is 0.1 ms
            // per sample.
            var timestamps = new List<DateTime>(totalSamples);
            // Each batch restarts from its own stored time, so real gaps between batches are kept
            // instead of being smoothed over.
            foreach (DateTime batchStart in batchTimestamps)
            {
                for (int i = 0; i < samplesPerBatch; i++)
                    timestamps.Add(batchStart.AddTicks(ticksPerSample * i));
            }

            // Samples restants non couverts par les batches (dernier batch incomplet)
            int remaining = totalSamples - timestamps.Count;
            // Samples beyond nBatches × samplesPerBatch continue the last batch. In the 10
            // 055-sample example, the 5 extra samples get offsets of 1 005 to 1 009 samples after
            // the last batch time.
            if (remaining > 0 && batchTimestamps.Count > 0)
            {
                DateTime lastBatch = batchTimestamps[batchTimestamps.Count - 1];
                for (int i = 0; i < remaining; i++)
                    timestamps.Add(lastBatch.AddTicks(ticksPerSample * (samplesPerBatch + i)));
            }

            // The count equals totalSamples of the first column, which keeps the timestamp list
            // aligned row by row with that column.
            return timestamps;
        }

        /// <summary>
        /// Tries the readers in turn and returns the first non-empty result. DateTime is tried
        /// first only for channels named Timestamp, then double, then DateTime. Exceptions are
        /// swallowed, and when all readers fail an empty list is returned rather than null.
        /// </summary>
        private List<object> ReadChannelData(TdmsChannel channel, string groupName, string chName)
        {
            var result = new List<object>();

            // A Timestamp channel is read as dates first, so that it is not turned into numbers by
            // the double reader.
            if (chName == "Timestamp")
            {
                try
                {
                    foreach (DateTime dt in channel.GetData<DateTime>())
                        result.Add(dt);
                    if (result.Count > 0) return result;
                }
                catch { }
            }

            try
            {
                foreach (double d in channel.GetData<double>())
                    result.Add(d);
                if (result.Count > 0) return result;
            }
            catch { }

            // Date channels with other names are reached only after the double read failed or gave
            // no values.
            try
            {
                foreach (DateTime dt in channel.GetData<DateTime>())
                    result.Add(dt);
                if (result.Count > 0) return result;
            }
            catch { }

            // An empty list is returned after this log, and ReadTdmsGroups then leaves the channel
            // out.
            DebugHelper.Log(DebugLevel.Warning, "TdmsExportService",
                $"  '{chName}' (groupe '{groupName}'): aucune donnée lue");
            return result;
        }

        // ── Écriture Excel ───────────────────────────────────────────────────

        private void WriteExcel(TdmsExportData data, string outputPath)
        {
            using (var wb = new XLWorkbook())
            {
                foreach (TdmsSheetData sheetData in data.Sheets)
                {
                    // ClosedXML limite les noms de feuille à 31 caractères
                    string sheetName = sheetData.GroupName.Length > 31
                        ? sheetData.GroupName.Substring(0, 31)
                        : sheetData.GroupName;

                    // Each kept group becomes one worksheet, in the order the groups were read.
                    IXLWorksheet ws = wb.Worksheets.Add(sheetName);

                    // Only Raw Signals with at least one timestamp gets the extra first column.
                    // Every other group starts its data at column 1.
                    bool hasInjectedTimestamps = sheetData.GroupName == "Raw Signals"
                        && sheetData.ReconstructedTimestamps != null
                        && sheetData.ReconstructedTimestamps.Count > 0;

                    // Column indexes are 1-based. This counter places the headers, and it is reset
                    // for each data row.
                    int colOffset = 1;

                    // Colonne Timestamp injectée en premier pour Raw Signals
                    if (hasInjectedTimestamps)
                    {
                        // The timestamp header is styled the same as the channel headers below.
                        IXLCell hcell = ws.Cell(1, colOffset);
                        hcell.Value = "Timestamp";
                        hcell.Style.Font.Bold = true;
                        hcell.Style.Fill.BackgroundColor = XLColor.FromHtml("#1976D2");
                        hcell.Style.Font.FontColor = XLColor.White;
                        colOffset++;
                    }

                    // En-têtes des colonnes TDMS
                    List<string> colNames = sheetData.Columns.Keys.ToList();
                    foreach (string colName in colNames)
                    {
                        IXLCell hcell = ws.Cell(1, colOffset);
                        hcell.Value = colName;
                        hcell.Style.Font.Bold = true;
                        hcell.Style.Fill.BackgroundColor = XLColor.FromHtml("#1976D2");
                        hcell.Style.Font.FontColor = XLColor.White;
                        colOffset++;
                    }

                    // Nombre de lignes
                    int rowCount = sheetData.Columns.Count > 0
                        ? sheetData.Columns.Values.Max(c => c.Count)
                        : 0;
                    // Rows run to the longest column or timestamp list. Shorter lists leave empty
                    // cells at the bottom.
                    if (hasInjectedTimestamps)
                        rowCount = Math.Max(rowCount, sheetData.ReconstructedTimestamps.Count);

                    // Données
                    for (int r = 0; r < rowCount; r++)
                    {
                        // Data starts at row 2 below the header. When r reaches MaxRowNumber − 2,
                        // the marker goes into column 1 of the sheet's last row, and the rest of
                        // the data is dropped.
                        if (r >= XLHelper.MaxRowNumber - 2)
                        {
                            ws.Cell(r + 2, 1).Value = $"[Truncated at {r:N0} rows — Excel limit]";
                            break;
                        }

                        // The counter is reset so that every row lays its cells out in the same
                        // column order as the headers.
                        colOffset = 1;

                        // Cellule Timestamp injectée
                        if (hasInjectedTimestamps)
                        {
                            if (r < sheetData.ReconstructedTimestamps.Count)
                            {
                                ws.Cell(r + 2, colOffset).Value = sheetData.ReconstructedTimestamps[r];
                                // Excel shows at most milliseconds, so injected timestamps and
                                // DateTime values from the channels both show milliseconds here.
                                // The CSV output keeps microseconds for injected timestamps.
                                ws.Cell(r + 2, colOffset).Style.DateFormat.Format = "yyyy-mm-dd hh:mm:ss.000";
                            }
                            // The counter moves on even when this row has no timestamp, so that
                            // the data columns stay under their headers.
                            colOffset++;
                        }

                        foreach (string colName in colNames)
                        {
                            List<object> colValues = sheetData.Columns[colName];
                            if (r < colValues.Count)
                            {
                                object val = colValues[r];
                                // Only DateTime and double values are written. Any other type
                                // leaves its cell empty.
                                if (val is DateTime dt)
                                {
                                    ws.Cell(r + 2, colOffset).Value = (XLCellValue)dt;
                                    ws.Cell(r + 2, colOffset).Style.DateFormat.Format = "yyyy-mm-dd hh:mm:ss.000";
                                }
                                else if (val is double db)
                                {
                                    ws.Cell(r + 2, colOffset).Value = (XLCellValue)db;
                                    // Numbers are shown with six decimals, while the cell still
                                    // holds the full double.
                                    ws.Cell(r + 2, colOffset).Style.NumberFormat.Format = "0.000000";
                                }
                            }
                            colOffset++;
                        }
                    }

                    // Mise en forme
                    ws.Columns().AdjustToContents(1, 30);
                    // Freezing row 1 keeps the channel names visible while scrolling through the
                    // data.
                    ws.SheetView.FreezeRows(1);

                    DebugHelper.Log(DebugLevel.Info, "TdmsExportService",
                        $"Feuille '{sheetName}': {rowCount} lignes écrites");
                }

                // The workbook is saved once, after all sheets have been filled.
                wb.SaveAs(outputPath);
            }
        }

        // ── Écriture CSV ────────────────────────────────────────────────

        private void WriteCsvFiles(TdmsExportData data, string dir, string baseName)
        {
            // Each group gets its own file, whose name is built from the source base name and the
            // group name.
            foreach (TdmsSheetData sheetData in data.Sheets)
            {
                // Only spaces are replaced. Other characters of the group name go into the file
                // name unchanged.
                string safeGroupName = sheetData.GroupName.Replace(" ", "_");
                string csvPath = Path.Combine(dir, $"{baseName}_{safeGroupName}.csv");

                bool hasInjectedTimestamps = sheetData.GroupName == "Raw Signals"
                    && sheetData.ReconstructedTimestamps != null
                    && sheetData.ReconstructedTimestamps.Count > 0;

                List<string> colNames = sheetData.Columns.Keys.ToList();

                int rowCount = sheetData.Columns.Count > 0
                    ? sheetData.Columns.Values.Max(c => c.Count)
                    : 0;
                if (hasInjectedTimestamps)
                    rowCount = Math.Max(rowCount, sheetData.ReconstructedTimestamps.Count);

                // Encoding.UTF8 makes the StreamWriter start the file with a byte order mark.
                using (var writer = new StreamWriter(csvPath, false, Encoding.UTF8))
                {
                    // En-tête
                    var headerParts = new List<string>();
                    // The literal Timestamp header is not escaped, while channel names go through
                    // EscapeCsv.
                    if (hasInjectedTimestamps) headerParts.Add("Timestamp");
                    headerParts.AddRange(colNames.Select(c => EscapeCsv(c)));
                    writer.WriteLine(string.Join(",", headerParts));

                    // Données
                    for (int r = 0; r < rowCount; r++)
                    {
                        var rowParts = new List<string>();

                        if (hasInjectedTimestamps)
                        {
                            // Injected timestamps keep microseconds. Rows past the end of the
                            // timestamp list get an empty field.
                            rowParts.Add(r < sheetData.ReconstructedTimestamps.Count
                                ? sheetData.ReconstructedTimestamps[r].ToString("yyyy-MM-dd HH:mm:ss.ffffff")
                                : "");
                        }

                        foreach (string colName in colNames)
                        {
                            List<object> colValues = sheetData.Columns[colName];
                            if (r < colValues.Count)
                            {
                                object val = colValues[r];
                                if (val is DateTime dt)
                                    rowParts.Add(dt.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                                else if (val is double db)
                                    rowParts.Add(db.ToString("G6", CultureInfo.InvariantCulture));
                                else
                                    rowParts.Add(EscapeCsv(val?.ToString() ?? ""));
                            }
                            else
                            {
                                // Short columns write empty fields, so every line has as many
                                // fields as the header.
                                rowParts.Add("");
                            }
                        }

                        writer.WriteLine(string.Join(",", rowParts));
                    }
                }

                // The logged count covers data rows only, not the header line.
                DebugHelper.Log(DebugLevel.Info, "TdmsExportService",
                    $"CSV écrit: {Path.GetFileName(csvPath)} ({rowCount} lignes)");
            }
        }

        // ── Utilitaires ──────────────────────────────────────────────────

        private static string EscapeCsv(string value)
        {
            // Wraps a field in quotes when it contains a comma, a double quote or a line feed, and
            // doubles inner quotes. For example, a"b,c becomes "a""b,c".
            if (value == null) return "";
            if (value.Contains(",") || value.Contains("\"") || value.Contains("\n"))
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            return value;
        }

        /// <summary>
        /// Handlers are called synchronously before the log line is written. With no subscriber,
        /// only the log is written.
        /// </summary>
        private void RaiseProgress(int percent, string message)
        {
            ProgressChanged?.Invoke(this, new TdmsExportProgressEventArgs
            {
                Percent = percent,
                Message = message
            });
            DebugHelper.Log(DebugLevel.Info, "TdmsExportService",
                $"[{percent}%] {message}");
        }

        // ── Classes internes ─────────────────────────────────────────────────

        private class TdmsExportData
        {
            /// <summary>
            /// Sheets are kept in read order, and both writers follow that order.
            /// </summary>
            public List<TdmsSheetData> Sheets { get; } = new List<TdmsSheetData>();
        }

        private class TdmsSheetData
        {
            public string GroupName { get; set; }
            /// <summary>
            /// Maps each channel name to its values, stored as boxed double or DateTime. The
            /// enumeration order of the dictionary sets the column order in both outputs.
            /// </summary>
            public Dictionary<string, List<object>> Columns { get; } = new Dictionary<string, List<object>>();

            /// <summary>
            /// Timestamps reconstruits pour le groupe "Raw Signals" :
            /// absolus (via PrecisionTiming) ou interpolés (fallback).
            /// </summary>
            public List<DateTime> ReconstructedTimestamps { get; set; }
        }
    }

    /// <summary>
    /// Carries the fixed percentage and message passed to RaiseProgress. Percent ranges from 0 to
    /// 100.
    /// </summary>
    public class TdmsExportProgressEventArgs : EventArgs
    {
        public int Percent { get; set; }
        public string Message { get; set; }
    }
}
