/*
 * Drives DataAcquisitionService against a task saved on the simulated device. One test starts it,
 * waits for its buffers, a subscription and the frame event to fill, and checks sample spacing,
 * block shape and statistics. It then stops the service and checks that deliveries stop. The other
 * test starts with a task name that was never saved. ConfiguredService and WaitFor are internal so
 * RecordingTests can build the same service and poll the same way.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using DataAcquisition.Models;
using DataAcquisition.Services;
using DataAcquisition.Services.Configuration;
using DataAcquisition.Services.Configuration.AppSettings;
using DataAcquisition.Services.Processing;
using NationalInstruments.DAQmx;
using Xunit;
using DaqTask = NationalInstruments.DAQmx.Task;
using Task = System.Threading.Tasks.Task;

namespace DataAcquisition.Tests.Acquisition
{
    /// <summary>Acquisition from a task of the simulated NI-DAQmx device.</summary>
    public class AcquisitionTests
    {
        /// <summary>
        /// Samples per second and samples per channel per read. At 1000 Hz a block of 100 covers
        /// 100 ms, which sets the 1 ms timestamp step and the 300 ms wait after stopping below.
        /// </summary>
        internal const int Rate = 1000, Block = 100;

        /// <summary>Saves a task of two ±10 V channels (simulated: 5 V sines of 10 and 20 Hz) and a configured service.</summary>
        internal static DataAcquisitionService ConfiguredService(string taskName, int block = Block)
        {
            // The task is saved under its name and disposed before the service exists, so the
            // service receives only the name, through SelectedTask.
            using (var task = new DaqTask(taskName))
            {
                task.AIChannels.CreateVoltageChannel("Dev1/ai0", "Shaft X", AITerminalConfiguration.Differential, -10, 10, AIVoltageUnits.Volts);
                task.AIChannels.CreateVoltageChannel("Dev1/ai1", "Shaft Y", AITerminalConfiguration.Differential, -10, 10, AIVoltageUnits.Volts);
                task.SaveTask(taskName, "", 1);
            }
            var service = new DataAcquisitionService(new StatisticsService(), new SignalProcessorFactory());
            service.Configure(new AppSettings
            {
                TaskAndSampleRate = new TaskAndSampleRateConfig { SelectedTask = taskName, SampleRate = Rate, SamplesPerChannel = block },
            });
            return service;
        }

        /// <summary>
        /// Polls every 25 ms for at most 200 tries, about 5 s, then asserts the condition once
        /// more, so a timeout fails the test instead of letting it go on.
        /// </summary>
        internal static async Task WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !condition(); i++) await Task.Delay(25);
            Assert.True(condition());
        }

        [Fact]
        public async Task Acquisition_FillsBuffersAndSubscriptionsAtTheTaskRate_UntilStopped()
        {
            using var service = ConfiguredService("AcqTwoChannels");
            var received = new ConcurrentQueue<SignalData>();
            service.Subscribe("chart-1-x", new SignalProcessingConfig { ChartId = "chart-1", ChannelName = "Shaft X" }, received.Enqueue);
            int frames = 0;
            service.OnNewDataAvailable += (_, e) => frames = e.FrameNumber;

            await service.StartAcquisitionAsync();
            Assert.True(service.IsRunning);
            Assert.Equal(new[] { "Shaft X", "Shaft Y" }, service.GetChannels());
            var buffers = service.GetSignalBuffers();
            // The test waits for four blocks in the second channel's buffer and at least four
            // deliveries to the first channel's subscription.
            await WaitFor(() => buffers["Shaft Y"].Count >= 4 * Block && received.Count >= 4);

            var latest = buffers["Shaft X"].ReadLatest(Block);
            // Adjacent timestamps in a block differ by 1/Rate: 1/1000 s = 1 ms.
            Assert.Equal(TimeSpan.FromMilliseconds(1), latest.Timestamps[1] - latest.Timestamps[0]);
            // Each delivery carries the task rate and exactly one block of samples, 1000 and 100.
            Assert.All(received, data => Assert.Equal((Rate, Block), (data.SampleRate, data.Samples.Length)));
            Assert.True(frames >= 4);

            var stats = await service.GetAllChannelStatisticsAsync();
            // A 5 V sine has an RMS of 5/√2 ≈ 3.536, checked to ±0.1. Its peak-to-peak is 10, and
            // the range down to 9.9 allows sampled peaks that fall just short of the crests.
            Assert.InRange(stats["Shaft X"].RMS, 5 / Math.Sqrt(2) - 0.1, 5 / Math.Sqrt(2) + 0.1);
            Assert.InRange(stats["Shaft Y"].PeakToPeak, 9.9, 10.0);

            await service.StopAcquisitionAsync();
            Assert.False(service.IsRunning);
            // After stopping, the test waits 3 × Block = 300 ms, three blocks at 1000 Hz, and the
            // queue must not grow during that time.
            int count = received.Count;
            await Task.Delay(3 * Block);
            Assert.Equal(count, received.Count);
        }

        [Fact]
        public async Task Start_WithATaskThatDoesNotExist_FailsWithTheDriverError()
        {
            using var service = new DataAcquisitionService(new StatisticsService(), new SignalProcessorFactory());
            service.Configure(new AppSettings { TaskAndSampleRate = new TaskAndSampleRateConfig { SelectedTask = "NoSuchTask" } });

            // No task is saved under this name. The start must fail with a DaqException carrying
            // exactly this message and leave IsRunning false.
            var error = await Assert.ThrowsAsync<DaqException>(() => service.StartAcquisitionAsync());
            Assert.Equal("Task 'NoSuchTask' not found", error.Message);
            Assert.False(service.IsRunning);
        }
    }
}
