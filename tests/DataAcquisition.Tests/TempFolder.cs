using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace DataAcquisition.Tests
{
    internal static class TestDataFolder
    {
        /// <summary>
        /// Services that keep files in the application's data folders (on Linux under
        /// XDG_CONFIG_HOME and XDG_DATA_HOME) write them under a temporary folder, not the user's.
        /// </summary>
        [ModuleInitializer]
        internal static void MoveApplicationData()
        {
            var folder = new TempFolder();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder.Path);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder.Path);
            AppDomain.CurrentDomain.ProcessExit += (s, e) => folder.Dispose();
        }
    }

    /// <summary>A fresh folder under the system's temp folder, deleted with the test.</summary>
    public sealed class TempFolder : IDisposable
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "daq-test-" + Guid.NewGuid().ToString("N"));

        public TempFolder() => Directory.CreateDirectory(Path);

        public void Dispose()
        {
            try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
        }
    }
}
