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
        private static async Task<UnifiedCacheService> OpenStore(TempFolder folder)
        {
            var store = new UnifiedCacheService(new ServiceCollection().BuildServiceProvider(), folder.Path);
            await store.InitializeAsync();
            return store;
        }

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
            Assert.False(store.CreateProject("Bench A"));

            await ConfigureProject(store, "Bench A", "TaskA", 5000, "Rotor");
            await ConfigureProject(store, "Bench B", "TaskB", 20000, "Bearing");
            Assert.True(await store.SaveAsync());

            var reopened = await OpenStore(folder);
            Assert.Equal("Bench B", reopened.GetCurrentProjectName());
            Assert.Equal(new[] { "Bench A", "Bench B", "Default" }, reopened.GetAllProjectNames());
            foreach (var (project, task, rate, title) in new[] { ("Bench A", "TaskA", 5000, "Rotor"), ("Bench B", "TaskB", 20000, "Bearing") })
            {
                Assert.True(await reopened.SwitchProjectAsync(project));
                Assert.Equal(task, reopened.GetCurrentTaskName());
                Assert.Equal(rate, reopened.GetTaskAndSampleRateConfig().SampleRate);
                Assert.Equal(title, reopened.GetChartSettings("chart-1").Title);
                Assert.Equal(project + " panel", Assert.Single(reopened.GetAllPanels()).PanelName);
                Assert.Equal(task, reopened.GetProjectSettings(project).TaskAndSampleRate.SelectedTask);
            }

            Assert.True(reopened.DeleteProject("Bench B"));
            Assert.False(reopened.ProjectExists("Bench B"));
            Assert.Equal(UnifiedCacheService.DefaultProjectName, reopened.GetCurrentProjectName());
            Assert.False(reopened.DeleteProject("Default"));
            Assert.False(await reopened.SwitchProjectAsync("Bench B"));
        }

        [Fact]
        public async Task Update_RaisesItsEventWithOldAndNewValues_AndSaveClearsDirty()
        {
            using var folder = new TempFolder();
            var store = await OpenStore(folder);
            var first = new TriggerConfig { Mode = "first" };
            store.UpdateTriggerConfig(first);
            Assert.True(await store.SaveAsync());
            Assert.False(store.IsDirty);

            ConfigurationChangedEventArgs<TriggerConfig> raised = null;
            store.TriggerChanged += (_, e) => raised = e;
            var second = new TriggerConfig { Mode = "second" };
            store.UpdateTriggerConfig(second);

            Assert.Same(first, raised.OldValue);
            Assert.Same(second, raised.NewValue);
            Assert.True(store.IsDirty);
            Assert.True(store.Save());
            Assert.False(store.IsDirty);
        }

        [Fact]
        public async Task ApplicationSettings_PersistAcrossARestart()
        {
            using var folder = new TempFolder();
            var store = await OpenStore(folder);
            store.UpdateApplicationConfig(new ApplicationConfig { Language = "fr-FR", Theme = "Dark", LogPath = "/var/log/daq" });
            store.Dispose();

            var settings = (await OpenStore(folder)).GetAppSettings();
            Assert.Equal("fr-FR", settings.Application.Language);
            Assert.Equal("Dark", settings.Display.Theme);
            Assert.Equal("/var/log/daq", settings.Application.LogPath);
        }
    }
}
