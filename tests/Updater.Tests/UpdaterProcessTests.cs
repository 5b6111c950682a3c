/*
 * Runs the built updater as a child dotnet process from a temporary application folder, against a
 * zip served by an HttpListener on a loopback port. RunUpdater fills the folder with the updater's
 * build outputs and an old data.txt, and lets a test alter the folder first. It serves the zip
 * only at one path, answers 404 everywhere else, and returns the exit code with the folders to
 * inspect. HOME points at a temporary folder, so the updater's log lands there and not in the
 * user's home.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace Updater.Tests
{
    /// <summary>
    /// Runs the built updater as users do: from the application folder it updates,
    /// against a zip served on a loopback listener.
    /// </summary>
    public class UpdaterProcessTests
    {
        /// <summary>
        /// This name is passed as the updater's last argument and packed into the zip as a shell
        /// script that exits with 0.
        /// </summary>
        private const string Exe = "MyApp.sh";

        /// <summary>
        /// The version picks the download path: latest is fetched from /latest/, and a tag such as
        /// v1.2.0 from /versions/v1.2.0/.
        /// </summary>
        [Theory]
        [InlineData("latest", "/latest/app-full.zip", "Version: latest")]
        [InlineData("v1.2.0", "/versions/v1.2.0/app-full.zip", "Version: v1.2.0")]
        public void Update_ReplacesFilesKeepsBackupAndWritesVersion(string version, string path, string versionLine)
        {
            var (exitCode, appDir, home) = RunUpdater(path, version);

            Assert.Equal(0, exitCode);
            Assert.Equal("new", File.ReadAllText(Path.Combine(appDir, "data.txt")));
            Assert.True(File.Exists(Path.Combine(appDir, "sub", "added.txt")));
            var backup = Assert.Single(Directory.GetDirectories(appDir, "backup_*"));
            Assert.Equal("old", File.ReadAllText(Path.Combine(backup, "data.txt")));
            Assert.Contains(versionLine, File.ReadAllText(Path.Combine(appDir, "app-version.txt")));
            Assert.False(File.Exists(Path.Combine(appDir, "app-latest-full.zip")));
            Assert.Single(Directory.GetFiles(Path.Combine(home, "Downloads"), "updater-log-*.txt"));
        }

        [Fact]
        public void Update_ServerAnswers404_ExitsWithOneAndLeavesFiles()
        {
            // No request matches the served path, so every download gets a 404.
            var (exitCode, appDir, _) = RunUpdater("/nothing-here", "latest");

            Assert.Equal(1, exitCode);
            Assert.Equal("old", File.ReadAllText(Path.Combine(appDir, "data.txt")));
            Assert.False(File.Exists(Path.Combine(appDir, "app-version.txt")));
            Assert.False(Directory.Exists(Path.Combine(appDir, "sub")));
        }

        [Fact]
        public void Update_AFileThatCannotBeReplaced_RestoresTheBackupAndExitsWithOne()
        {
            // A folder stands where the update puts sub/added.txt, so that file cannot be moved in.
            var (exitCode, appDir, _) = RunUpdater("/latest/app-full.zip", "latest",
                dir => Directory.CreateDirectory(Path.Combine(dir, "sub", "added.txt", "keep")));

            Assert.Equal(1, exitCode);
            Assert.Equal("old", File.ReadAllText(Path.Combine(appDir, "data.txt")));
            Assert.False(File.Exists(Path.Combine(appDir, "app-version.txt")));
        }

        private static (int exitCode, string appDir, string home) RunUpdater(string servedPath, string version, Action<string> prepare = null)
        {
            string root = Path.Combine(Path.GetTempPath(), "updater-test-" + Guid.NewGuid().ToString("N"));
            string appDir = Path.Combine(root, "app");
            string home = Path.Combine(root, "home");
            Directory.CreateDirectory(appDir);
            Directory.CreateDirectory(home);
            // Copies the updater's build outputs next to the files it updates, so it runs from
            // inside the folder it replaces.
            foreach (var name in new[] { "Updater.dll", "Updater.runtimeconfig.json", "Updater.deps.json" })
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(appDir, name));
            }
            File.WriteAllText(Path.Combine(appDir, "data.txt"), "old");
            // Runs before the zip is built and the updater starts, so a test can place an obstacle
            // in the folder.
            prepare?.Invoke(appDir);

            byte[] zip = BuildZip(new Dictionary<string, string>
            {
                ["data.txt"] = "new",
                ["sub/added.txt"] = "added",
                [Exe] = "#!/bin/sh\nexit 0\n",
            });

            int port = FreePort();
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            var serving = Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    // GetContext throws once the listener is stopped, which ends the loop.
                    try { ctx = listener.GetContext(); } catch { return; }
                    // Only the exact path gets the zip; any other path gets an empty 404 response.
                    if (ctx.Request.Url.AbsolutePath == servedPath)
                    {
                        ctx.Response.OutputStream.Write(zip, 0, zip.Length);
                    }
                    else
                    {
                        ctx.Response.StatusCode = 404;
                    }
                    ctx.Response.Close();
                }
            });

            var psi = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = appDir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            // The arguments are the updater dll, the server's base URL, the version and the
            // executable name.
            foreach (var arg in new[] { Path.Combine(appDir, "Updater.dll"), $"http://127.0.0.1:{port}", version, Exe })
            {
                psi.ArgumentList.Add(arg);
            }
            psi.Environment["HOME"] = home;

            using var process = Process.Start(psi);
            // Closing standard input makes any read from it end at once instead of waiting for
            // input.
            process.StandardInput.Close();
            // Reading all output before waiting keeps a full pipe from stalling the child, and the
            // text becomes the failure message if the process runs past two minutes.
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(120_000), output);
            // Stopping the listener makes the blocked GetContext throw, which ends the serving
            // task.
            listener.Stop();
            return (process.ExitCode, appDir, home);
        }

        private static byte[] BuildZip(Dictionary<string, string> files)
        {
            using var memory = new MemoryStream();
            // leaveOpen keeps the stream usable after the archive is disposed; disposing writes
            // the zip's central directory before ToArray reads the bytes.
            using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, leaveOpen: true))
            {
                foreach (var (name, content) in files)
                {
                    var entry = archive.CreateEntry(name);
                    // The Unix mode 100755 in octal, a regular file with rwxr-xr-x permissions,
                    // goes in the high 16 bits of the external attributes, so the extracted script
                    // can be executed.
                    entry.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
                    using var writer = new StreamWriter(entry.Open());
                    writer.Write(content);
                }
            }
            return memory.ToArray();
        }

        /// <summary>
        /// Binds to port 0 so the system picks a free loopback port, then stops so the HttpListener
        /// can take that port.
        /// </summary>
        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
