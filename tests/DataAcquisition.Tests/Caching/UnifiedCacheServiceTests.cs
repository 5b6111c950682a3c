/*
 * Exercises UnifiedCacheService on a temporary folder. It covers per-project task, chart and panel
 * settings and their persistence, and project deletion with the switch it causes. It also checks
 * how config reads and updates copy values, raise events and set the dirty flag. Finally it checks
 * the types of chart-specific values after a reload and application settings kept after disposal.
 * A restart is modelled by opening a second store on the same folder, which sees only what reached
 * the files.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DataAcquisition.Events;
using DataAcquisition.Services.Caching;
using DataAcquisition.Services.Configuration;
using DataAcquisition.Services.Configuration.AppSettings;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace DataAcquisition.Tests.Caching
{
    /// <summary>The settings and project store, on a temporary data folder.</summary>
    public class UnifiedCacheServiceTests
    {
        /// <summary>
        /// Every store is initialized before use. The empty service provider means no services are
        /// registered for it.
        /// </summary>
        private static async Task<UnifiedCacheService> OpenStore(TempFolder folder)
        {
            var store = new UnifiedCacheService(new ServiceCollection().BuildServiceProvider(), folder.Path);
            await store.InitializeAsync();
            return store;
        }

        /// <summary>
        /// Switches first so the updates that follow land in that project. Each project gets its
        /// own task, rate, chart-1 title and a single panel named after it.
        /// </summary>
        private static async Task ConfigureProject(UnifiedCacheService store, string project, string task, int rate, string chartTitle)
        {
            Assert.True(await store.SwitchProjectAsync(project));
            store.UpdateTaskAndSampleRateConfig(new TaskAndSampleRateConfig { SelectedTask = task, SampleRate = rate });
            store.UpdateChartSettings("chart-1", new ChartSettings { ChartId = "chart-1", Title = chartTitle });
            store.UpdatePanels(new List<PanelSettings> { new PanelSettings { PanelName = project + " panel" } });
        }

        [Fact]
        public async Task Projects_KeepTheirOwnTaskChartsAndPanelsAcrossARestart()
        {
            using var folder = new TempFolder();
            var store = await OpenStore(folder);
            Assert.Equal(UnifiedCacheService.DefaultProjectName, store.GetCurrentProjectName());
            Assert.True(store.CreateProject("Bench A"));
            Assert.True(store.CreateProject("Bench B"));
            // A name that already exists is refused.
            Assert.False(store.CreateProject("Bench A"));

            await ConfigureProject(store, "Bench A", "TaskA", 5000, "Rotor");
            await ConfigureProject(store, "Bench B", "TaskB", 20000, "Bearing");
            Assert.True(await store.SaveAsync());

            var reopened = await OpenStore(folder);
            // The reopened store starts in the project that was current at save time, which is the
            // last one switched to.
            Assert.Equal("Bench B", reopened.GetCurrentProjectName());
            // Default existed before the two benches were created, yet it comes last, because the
            // expected names are in alphabetical order.
            Assert.Equal(new[] { "Bench A", "Bench B", "Default" }, reopened.GetAllProjectNames());
            foreach (var (project, task, rate, title) in new[] { ("Bench A", "TaskA", 5000, "Rotor"), ("Bench B", "TaskB", 20000, "Bearing") })
            {
                Assert.True(await reopened.SwitchProjectAsync(project));
                Assert.Equal(task, reopened.GetCurrentTaskName());
                Assert.Equal(rate, reopened.GetTaskAndSampleRateConfig().SampleRate);
                Assert.Equal(title, reopened.GetChartSettings("chart-1").Title);
                Assert.Equal(project + " panel", Assert.Single(reopened.GetAllPanels()).PanelName);
                // GetProjectSettings reads a project's settings by name, and here it must agree
                // with what the switch made current.
                Assert.Equal(task, reopened.GetProjectSettings(project).TaskAndSampleRate.SelectedTask);
            }

            ProjectSwitchedEventArgs switched = null;
            reopened.ProjectSwitched += (_, e) => switched = e;
            // Deleting the current project raises ProjectSwitched from it to Default and leaves
            // Default current. Default itself cannot be deleted, and a deleted name cannot be
            // switched to.
            Assert.True(reopened.DeleteProject("Bench B"));
            Assert.Equal(("Bench B", "Default"), (switched.OldProjectName, switched.NewProjectName));
            Assert.False(reopened.ProjectExists("Bench B"));
            Assert.Equal(UnifiedCacheService.DefaultProjectName, reopened.GetCurrentProjectName());
            Assert.False(reopened.DeleteProject("Default"));
            Assert.False(await reopened.SwitchProjectAsync("Bench B"));
        }

        [Fact]
        public async Task OnlyAnUpdateChangesAConfig_AndItsEventCarriesThePreviousValue()
        {
            using var folder = new TempFolder();
            var store = await OpenStore(folder);
            store.UpdateTaskAndSampleRateConfig(new TaskAndSampleRateConfig { SelectedTask = "TaskA", SampleRate = 1000 });
            Assert.True(await store.SaveAsync());
            // The saved state is the baseline: the store must be clean before the edits below.
            Assert.False(store.IsDirty);

            // A page edits what it read; picking a task sets the current task and its channels together.
            var edited = store.GetTaskAndSampleRateConfig();
            edited.SelectedTask = "TaskB";
            edited.SampleRate = 2000;
            TaskChannelsChangedEventArgs picked = null;
            store.TaskChannelsChanged += (_, e) => picked = e;
            // SetCurrentTask changes the task name and channels and raises TaskChannelsChanged
            // with both names, while the stored sample rate stays 1000.
            store.SetCurrentTask("TaskB", new[] { "Dev1/ai0" });
            Assert.Equal(("TaskA", "TaskB"), (picked.OldTaskName, picked.NewTaskName));
            Assert.Equal("TaskB", store.GetCurrentTaskName());
            Assert.Equal(1000, store.GetTaskAndSampleRateConfig().SampleRate);
            Assert.Equal(new[] { "Dev1/ai0" }, store.GetCurrentTaskChannels());

            TaskAndSampleRateConfigChangedEventArgs raised = null;
            store.TaskAndSampleRateConfigChanged += (_, e) => raised = e;
            store.UpdateTaskAndSampleRateConfig(edited);
            // Changing edited after the update leaves the stored rate at 2000, so the store keeps
            // its own copy. The event's OldConfig holds the 1000 that was replaced.
            edited.SampleRate = 3000;

            Assert.Equal(1000, raised.OldConfig.SampleRate);
            Assert.Equal(2000, store.GetTaskAndSampleRateConfig().SampleRate);
            Assert.True(store.IsDirty);
            // The synchronous Save also clears the dirty flag.
            Assert.True(store.Save());
            Assert.False(store.IsDirty);
        }

        [Fact]
        public async Task ChartTypeSpecificSettings_ReadBackAsTheTypesTheyWereSavedAs()
        {
            using var folder = new TempFolder();
            var store = await OpenStore(folder);
            // Stores one value each of string, int, bool and double. After the reload each must
            // come back as exactly that type, 2048 as int and 500.5 as double, not as some other
            // numeric type.
            var fft = new ChartSettings { ChartId = "fft-1" };
            (fft.TypeSpecificSettings["SelectedChannel"], fft.TypeSpecificSettings["FftSize"], fft.TypeSpecificSettings["UseDBScale"], fft.TypeSpecificSettings["MaxFrequency"]) =
                ("Dev1/ai0", 2048, true, 500.5);
            store.UpdateChartSettings("fft-1", fft);
            var table = new ChartSettings { ChartId = "table-1" };
            table.TypeSpecificSettings["DecimalPlaces"] = 3;
            // A panel's chart carries its own settings object, which is checked separately after
            // the reload.
            store.UpdatePanels(new List<PanelSettings> { new PanelSettings { Charts = { new ChartInstanceSettings { ChartId = "table-1", Settings = table } } } });
            Assert.True(store.ForceSave());

            var reopened = await OpenStore(folder);
            var loaded = reopened.GetChartSettings("fft-1").TypeSpecificSettings;
            Assert.Equal("Dev1/ai0", Assert.IsType<string>(loaded["SelectedChannel"]));
            Assert.Equal(2048, Assert.IsType<int>(loaded["FftSize"]));
            Assert.True(Assert.IsType<bool>(loaded["UseDBScale"]));
            Assert.Equal(500.5, Assert.IsType<double>(loaded["MaxFrequency"]));
            var panelChart = Assert.Single(Assert.Single(reopened.GetAllPanels()).Charts);
            Assert.Equal(3, Assert.IsType<int>(panelChart.Settings.TypeSpecificSettings["DecimalPlaces"]));
        }

        [Fact]
        public async Task ApplicationSettings_PersistAcrossARestart()
        {
            using var folder = new TempFolder();
            var store = await OpenStore(folder);
            // Nothing is saved explicitly here. The values must reach the files by the time
            // Dispose returns, since the next store reads them back.
            store.UpdateApplicationConfig(new ApplicationConfig { Language = "fr-FR", Theme = "Dark", LogPath = "/var/log/daq" });
            store.Dispose();

            var settings = (await OpenStore(folder)).GetAppSettings();
            Assert.Equal("fr-FR", settings.Application.Language);
            // Theme is passed in ApplicationConfig but read back from the Display section.
            Assert.Equal("Dark", settings.Display.Theme);
            Assert.Equal("/var/log/daq", settings.Application.LogPath);
        }
    }
}
