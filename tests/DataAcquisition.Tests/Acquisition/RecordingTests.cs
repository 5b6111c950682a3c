/*
 * Runs a live two-channel acquisition through a SignalBroadcaster into a RecordingService for
 * about four seconds, then reads the TDMS file back with TdmsFile. It checks the sample count,
 * timestamp continuity, channel equality and amplitude. It then exports the file to Excel and
 * compares the sheet with the first channel's values. The second test skips acquisition and feeds
 * TdmsWriterService directly with two batches that each hold one channel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ClosedXML.Excel;
using DataAcquisition.DataStructures;
using DataAcquisition.Models;
using DataAcquisition.Processing.Broadcasting;
using DataAcquisition.Services.Caching;
using DataAcquisition.Services.Recording;
using Microsoft.Extensions.DependencyInjection;
using NationalInstruments;
using NationalInstruments.Tdms;
using Xunit;

namespace DataAcquisition.Tests.Acquisition
{
    /// <summary>Recording an acquisition to TDMS, then exporting it to Excel.</summary>
    public class RecordingTests
    {
        [Fact]
        public async Task Recording_HoldsEachSampleSinceItsStartOnce_AndTheExportHoldsThem()
        {
            using var folder = new TempFolder();
            // One-second blocks, as the default task reads them, with the broadcaster ticking every half second;
            // a chart's slow pipeline on the first channel lets snapshots catch it a block ahead of the second.
            using var acquisition = AcquisitionTests.ConfiguredService("RecTwoChannels", AcquisitionTests.Rate);
            acquisition.Subscribe("chart-1-x", new SignalProcessingConfig { ChartId = "chart-1", ChannelName = "Shaft X" }, _ => Thread.Sleep(300));
            await acquisition.StartAcquisitionAsync();
            // The store is built on an empty service provider and the temp folder. It is told the
            // task and its channels before RecordingService, which receives it, starts recording.
            var store = new UnifiedCacheService(new ServiceCollection().BuildServiceProvider(), folder.Path);
            store.SetCurrentTask("RecTwoChannels", acquisition.GetChannels());
            using var broadcaster = new SignalBroadcaster(acquisition.GetSignalBuffers(), 2000, null);
            using var recording = new RecordingService(broadcaster, store);
            var config = RecordingConfig.CreatePeriodicConfig(folder.Path, "Bench", "Default", AcquisitionTests.Rate, 0);

            // Each snapshot hands on the buffers' whole display window, a second of it from before Record.
            broadcaster.Start();
            // Recording starts only once Shaft X's buffer holds a full second (Rate samples), so
            // the first snapshot carries data from before Record. The later check that times[0] >
            // started requires the recording to leave those samples out.
            await AcquisitionTests.WaitFor(() => acquisition.GetSignalBuffers()["Shaft X"].Count >= AcquisitionTests.Rate);
            // Taken just before recording starts, so every recorded timestamp must be later than
            // it. Because seconds is measured from here to after the stop, it bounds the recorded
            // span from above.
            var started = DateTime.Now;
            await recording.StartPeriodicRecordingAsync(config);
            Assert.True(recording.IsRecording);
            await Task.Delay(4000);
            await recording.StopPeriodicRecordingAsync();
            double seconds = (DateTime.Now - started).TotalSeconds;
            broadcaster.Stop();
            await acquisition.StopAcquisitionAsync();

            double[] shaftX;
            using (var file = new TdmsFile(config.FullFilePath, new TdmsFileOptions { Access = TdmsFileAccess.Read }))
            {
                file.Open();
                var raw = file.GetChannelGroups().Cast<TdmsChannelGroup>().Single(g => g.Name == "Raw Signals");
                var channels = raw.GetChannels().Cast<TdmsChannel>().ToDictionary(c => c.Name);
                foreach (var channel in new[] { channels["Shaft X"], channels["Shaft Y"] })
                {
                    // About the recording's length times the rate, less the block and the snapshot not yet reached.
                    var times = channel.GetData<AnalogWaveform<double>>().SelectMany(w => Enumerable.Range(0, w.SampleCount)
                        .Select(i => w.PrecisionTiming.TimeStamp.ToDateTime() + i * w.PrecisionTiming.SampleInterval)).ToList();
                    // For example, if seconds is 4.1, the count must lie between 2100 and 4101
                    // samples: two seconds of slack below and one sample above.
                    Assert.InRange(times.Count, (seconds - 2) * AcquisitionTests.Rate, seconds * AcquisitionTests.Rate + 1);
                    // The timed segments must cover every stored value, giving one timestamp per
                    // raw sample.
                    Assert.Equal(times.Count, channel.GetData<double>().Length);
                    Assert.True(times[0] > started);
                    // The steps must be exactly 1 ms across segment joins too, so no sample is
                    // repeated or skipped where one snapshot's data meets the next.
                    Assert.All(times.Zip(times.Skip(1), (a, b) => b - a), step => Assert.Equal(TimeSpan.FromSeconds(1.0 / AcquisitionTests.Rate), step));
                }
                // Every channel holds the same samples, even when a snapshot caught one a block ahead of the other.
                shaftX = channels["Shaft X"].GetData<double>();
                Assert.Equal(shaftX.Length, channels["Shaft Y"].GetData<double>().Length);
                // SamplesRecorded must match one channel's count, not the sum over both channels.
                Assert.Equal(shaftX.Length, recording.SamplesRecorded);
                // The peak-to-peak of a 5 V sine is 10. As in AcquisitionTests, the range down to
                // 9.9 allows sampled peaks that fall short of the crests.
                Assert.InRange(shaftX.Max() - shaftX.Min(), 9.9, 10.0);
            }

            // The export is expected to write a workbook beside the TDMS file with the .xlsx
            // extension, which is the path opened below.
            await new TdmsExportService().ExportAsync(config.FullFilePath, new TdmsExportConfig { ExportExcel = true, IncludeRawSignals = true });

            using var workbook = new XLWorkbook(Path.ChangeExtension(config.FullFilePath, ".xlsx"));
            var sheet = workbook.Worksheet("Raw Signals");
            var header = sheet.Row(1).CellsUsed().Select(c => c.GetString()).ToList();
            Assert.Equal(new[] { "Timestamp", "Shaft X", "Shaft Y" }, header);
            int column = header.IndexOf("Shaft X") + 1;
            // Row 1 is the header, so sample i sits in row i + 2. The first 20 samples are
            // compared to 9 decimal places.
            for (int i = 0; i < 20; i++)
                Assert.Equal(shaftX[i], sheet.Cell(i + 2, column).GetDouble(), 9);
            // The sheet holds one row per sample plus the header row.
            Assert.Equal(shaftX.Length + 1, sheet.LastRowUsed().RowNumber());
        }

        [Fact]
        public async Task Writer_KeepsABatchWhoseFirstChannelHasNothingNew()
        {
            using var folder = new TempFolder();
            var config = RecordingConfig.CreatePeriodicConfig(folder.Path, "Bench", "Default", 1000, 2);
            config.ChannelNames = new[] { "Shaft X", "Shaft Y" };
            var start = DateTime.Now;
            // A ramp of 0..999 stamped 1 ms apart from start at 1000 Hz, one second of samples,
            // used as the block for both channels.
            var block = new SignalSegment(Enumerable.Range(0, 1000).Select(i => (double)i).ToArray(),
                Enumerable.Range(0, 1000).Select(i => start.AddMilliseconds(i)).ToArray(), 1000);
            using (var writer = new TdmsWriterService(config))
            {
                writer.Open();
                // A snapshot caught the first channel's block before the second's, so the next batch holds the second's alone.
                writer.EnqueueBatch(new Dictionary<string, SignalSegment> { ["Shaft X"] = block }, start);
                // This batch comes a second later and holds only Shaft Y. The assertions below
                // require both channels to end with the full ramp, so the writer must write this
                // batch even though Shaft X has nothing new.
                writer.EnqueueBatch(new Dictionary<string, SignalSegment> { ["Shaft Y"] = block }, start.AddSeconds(1));
                await writer.CloseAsync();
            }

            // With Read access, Open throws if the writer produced no file.
            using var file = new TdmsFile(config.FullFilePath, new TdmsFileOptions { Access = TdmsFileAccess.Read });
            file.Open();
            var raw = file.GetChannelGroups().Cast<TdmsChannelGroup>().Single(g => g.Name == "Raw Signals");
            var channels = raw.GetChannels().Cast<TdmsChannel>().ToDictionary(c => c.Name);
            Assert.Equal(block.Samples, channels["Shaft X"].GetData<double>());
            Assert.Equal(block.Samples, channels["Shaft Y"].GetData<double>());
        }
    }
}
