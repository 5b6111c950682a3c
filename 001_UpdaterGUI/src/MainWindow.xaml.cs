/*
 * Runs a full-application update from command-line arguments: it waits for the target process to
 * exit, backs up the install folder, downloads a zip, extracts it to a temp folder and moves the
 * files into place, restoring the backup on cancellation or failed moves. MainWindow_Loaded drives
 * the whole sequence through RunUpdateAsync and turns the outcome into status text and button
 * state. _updateCompleted and _cts are shared with ActionButton_Click and OnClosing, which use
 * them to decide between asking to cancel, launching the app or just closing. Log sends every step
 * to both the text box and a temp log file whose path is set first in Loaded.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace UpdaterGUI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created only once the arguments pass validation; cancelled from the button or the window
        /// close, and observed by RunUpdateAsync during the wait loop and between file moves.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Set after success, failure or cancellation alike; while false, the button and window
        /// close ask for confirmation instead of launching or closing.
        /// </summary>
        private bool _updateCompleted = false;
        /// <summary>
        /// Stays null when the argument check fails, which makes ActionButton_Click simply close
        /// the window.
        /// </summary>
        private string _exeToLaunch;
        private string _exeFolder;
        /// <summary>
        /// Null until Loaded builds it, so Log skips the file write for any message logged earlier.
        /// </summary>
        private string _logFilePath;

        public MainWindow()
        {
            InitializeComponent();
            // The update starts on Loaded rather than in the constructor so the controls exist and
            // the window is shown before work begins.
            this.Loaded += MainWindow_Loaded;
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Fichier log temp (toujours disponible = diagnostic après fermeture)
            string timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            // The second-resolution timestamp gives each run its own log file in the temp folder.
            _logFilePath = Path.Combine(Path.GetTempPath(), $"updater-log-{timestamp}.txt");

            Log("═══════════════════════════════════════════════");
            Log($"  UpdaterGUI - {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            Log("═══════════════════════════════════════════════");

            // Récupération des arguments
            string[] args = Environment.GetCommandLineArgs();
            // GetCommandLineArgs includes the executable path at index 0, so three entries means
            // the server URL and version are both present.
            if (args.Length < 3)
            {
                ShowError("Insufficient arguments.\nUsage: UpdaterGUI.exe <ServerUrl> <Version|latest> [ExeToLaunch]");
                return;
            }

            string serverUrl = args[1].TrimEnd('/');
            string versionArg = args[2];
            _exeToLaunch = args.Length > 3 ? args[3] : "DataAcquisition.exe";

            // Dossier de l'application (là où se trouve l'updater)
            _exeFolder = AppDomain.CurrentDomain.BaseDirectory;
            Log($"Dossier application : {_exeFolder}");
            Log($"Serveur : {serverUrl}, Version : {versionArg}, Exe cible : {_exeToLaunch}");

            _cts = new CancellationTokenSource();

            try
            {
                // The await resumes on the UI thread, so the controls below can be set directly.
                await RunUpdateAsync(serverUrl, versionArg, _exeToLaunch, _cts.Token);
                _updateCompleted = true;
                ActionButton.Content = "Close";
                StatusText.Text = "Update completed successfully!";
                ProgressBar.IsIndeterminate = false;
                ProgressBar.Value = 100;
            }
            catch (OperationCanceledException)
            {
                // Because this is true after cancellation, clicking Close then launches the
                // application if it exists.
                _updateCompleted = true; // considéré comme terminé pour ne pas empêcher la fermeture
                StatusText.Text = "Update canceled.";
                ActionButton.Content = "Close";
            }
            catch (Exception ex)
            {
                _updateCompleted = true;
                ShowError($"Update failed: {ex.Message}");
            }
        }

        private async Task RunUpdateAsync(string serverUrl, string versionArg, string exeToLaunch, CancellationToken token)
        {
            // 1. Construire le nom du zip et l’URL
            string downloadUrl;
            string zipName;
            string displayVersion;

            // "latest" matches in any case; "v1.2" and "1.2" both become versionClean "1.2",
            // giving .../versions/v1.2/app-full.zip and zip name app-v1.2-full.zip. Only a
            // lowercase leading "v" is stripped.
            if (string.Equals(versionArg, "latest", StringComparison.OrdinalIgnoreCase))
            {
                downloadUrl = $"{serverUrl}/latest/app-full.zip";
                zipName = "app-latest-full.zip";
                displayVersion = "latest";
            }
            else
            {
                string versionClean = versionArg.StartsWith("v") ? versionArg.Substring(1) : versionArg;
                downloadUrl = $"{serverUrl}/versions/v{versionClean}/app-full.zip";
                zipName = $"app-v{versionClean}-full.zip";
                displayVersion = $"v{versionClean}";
            }

            // The zip lands in the install folder itself; CreateBackup skips top-level .zip names,
            // so leftover zips are not backed up.
            string zipPath = Path.Combine(_exeFolder, zipName);

            // 2. Attendre la fermeture de l'application existante
            StatusText.Text = "Closing application...";
            Log("Attente de la fermeture de l'application...");
            // GetProcessesByName expects the name without ".exe".
            string appProcessName = Path.GetFileNameWithoutExtension(exeToLaunch);
            DateTime timeout = DateTime.Now.AddSeconds(60);
            // Polls every 800 ms for up to 60 s, then continues anyway. A cancellation here makes
            // Task.Delay throw before any backup exists, so nothing needs restoring.
            while (Process.GetProcessesByName(appProcessName).Length > 0)
            {
                if (DateTime.Now > timeout)
                {
                    Log("⚠ Délai de 60 secondes dépassé, certains fichiers sont peut-être verrouillés.");
                    break;
                }
                await Task.Delay(800, token);
            }
            Log("✅ Application fermée.");

            // 3. Backup dans un dossier daté
            StatusText.Text = "Creating backup...";
            Log("Création du backup...");
            // The backup is taken before downloading, so a failed download leaves a backup_ folder
            // behind.
            string backupDir = CreateBackup(_exeFolder);
            Log($"Backup créé : {Path.GetFileName(backupDir)}");

            // 4. Téléchargement du zip (avec vérification d’espace disque)
            StatusText.Text = "Downloading update...";
            Log($"Téléchargement depuis {downloadUrl}...");

            byte[] fileBytes;
            try
            {
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromMinutes(15);
                    // No token is passed, so cancellation is not observed during the download; the
                    // whole file is held in memory.
                    fileBytes = await client.GetByteArrayAsync(downloadUrl);
                }
            }
            catch (HttpRequestException ex)
            {
                throw new Exception($"Erreur de téléchargement : {ex.Message}\nVérifiez l'URL : {downloadUrl}", ex);
            }

            // 104,857,600 bytes is 100 MiB; a 50 MiB zip therefore needs more than 200 MiB free.
            // The check runs after download because only then is the size known.
            long requiredSpace = fileBytes.Length * 2 + 104_857_600; // 2x zip + 100 Mo marge
            if (!HasEnoughDiskSpace(_exeFolder, requiredSpace))
            {
                throw new Exception("Espace disque insuffisant pour enregistrer et extraire la mise à jour.");
            }

            File.WriteAllBytes(zipPath, fileBytes);
            double mb = Math.Round(fileBytes.Length / 1024.0 / 1024.0, 2);
            Log($"Téléchargement terminé ({mb} Mo)");

            // 5. Extraction dans un dossier temporaire + déplacement des fichiers
            StatusText.Text = "Extracting files...";
            Log("Extraction en cours...");

            // A fresh GUID-named folder keeps this extraction apart from other runs, since
            // ExtractToDirectory refuses to overwrite existing files.
            string tempUpdate = Path.Combine(Path.GetTempPath(), "update-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempUpdate);

            try
            {
                ZipFile.ExtractToDirectory(zipPath, tempUpdate);
            }
            catch (Exception ex)
            {
                // Nettoyage du dossier temp en cas d'échec
                try { Directory.Delete(tempUpdate, true); } catch { }
                throw new Exception($"Erreur lors de l'extraction du zip : {ex.Message}\nLe fichier est peut-être corrompu.", ex);
            }

            // Déplacement des fichiers extraits vers le dossier d'installation
            StatusText.Text = "Installing files...";
            Log("Déplacement des fichiers...");

            // Only files are enumerated, so empty directories in the zip are not recreated.
            string[] files = Directory.GetFiles(tempUpdate, "*", SearchOption.AllDirectories);
            int applied = 0, failed = 0;

            foreach (string file in files)
            {
                // Checked once per file; the backup is copied back before throwing so files
                // already moved are overwritten with their previous versions.
                if (token.IsCancellationRequested)
                {
                    RestoreFromBackup(backupDir, _exeFolder);
                    token.ThrowIfCancellationRequested();
                }
                // Strips the temp folder plus its separator: tempUpdate + "\bin\a.dll" gives
                // "bin\a.dll".
                string relative = file.Substring(tempUpdate.Length + 1);
                string dest = Path.Combine(_exeFolder, relative);

                // Ne pas remplacer l'updater lui-même
                if (dest.EndsWith("UpdaterGUI.exe", StringComparison.OrdinalIgnoreCase) ||
                    dest.EndsWith("Updater.exe", StringComparison.OrdinalIgnoreCase))
                {
                    Log($"⏭ Ignoré (updater) : {relative}");
                    continue;
                }

                string destFolder = Path.GetDirectoryName(dest);
                if (!Directory.Exists(destFolder))
                    Directory.CreateDirectory(destFolder);

                try
                {
                    // File.Move throws when the destination exists, hence the delete first; a
                    // locked file fails here and is counted instead of aborting the loop.
                    if (File.Exists(dest))
                        File.Delete(dest);
                    File.Move(file, dest);
                    applied++;
                }
                catch (Exception ex)
                {
                    Log($"⚠ Échec {relative} : {ex.Message}");
                    failed++;
                }
            }

            Log($"{applied} fichiers mis à jour, {failed} échecs.");

            // 6. Nettoyage (le dossier backup_* est conservé)
            Log("Nettoyage...");
            // Cleanup runs before the failure check, so the temp folder and zip are removed in
            // both outcomes; if the folder delete throws, the zip is left in place.
            try
            {
                Directory.Delete(tempUpdate, true);
                File.Delete(zipPath);
            }
            catch (Exception ex)
            {
                Log($"⚠ Nettoyage partiel : {ex.Message}");
            }

            // Any single failed file rolls back the whole install. The restore overwrites files
            // but deletes none, so files new in the update remain.
            if (failed > 0)
            {
                RestoreFromBackup(backupDir, _exeFolder);
                throw new Exception($"{failed} fichier(s) n'ont pas pu être remplacés. L'installation précédente a été restaurée.");
            }

            // 7. Mise à jour du fichier de version (local)
            UpdateVersionFile(_exeFolder, displayVersion);
        }

        /// <summary>
        /// Copies top-level files, except names starting with "Updater", "backup_" or
        /// "updater-log-" and names ending in ".zip", plus every subfolder not starting with
        /// "backup_", into a timestamped backup_ folder inside the install folder, and returns its
        /// path.
        /// </summary>
        private string CreateBackup(string baseDir)
        {
            string backupBase = baseDir;
            string backupPrefix = "backup_";
            // This folder exists before the directory scan below and is excluded only by its
            // backup_ prefix; without that check it would be copied into itself.
            string backupDir = Path.Combine(backupBase, backupPrefix + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            Directory.CreateDirectory(backupDir);

            // On sauvegarde tout sauf les dossiers backup et updater
            int backedUp = 0;
            foreach (var file in Directory.GetFiles(baseDir))
            {
                string fileName = Path.GetFileName(file);
                // Only the "Updater" test ignores case; the other three are case-sensitive.
                if (!fileName.StartsWith("Updater", StringComparison.OrdinalIgnoreCase) &&
                    !fileName.StartsWith("backup_") &&
                    !fileName.EndsWith(".zip") &&
                    !fileName.StartsWith("updater-log-"))
                {
                    File.Copy(file, Path.Combine(backupDir, fileName), true);
                    backedUp++;
                }
            }

            // Subfolders are copied whole, without the file-name filters applied at the top level.
            foreach (var dir in Directory.GetDirectories(baseDir))
            {
                string folderName = Path.GetFileName(dir);
                if (!folderName.StartsWith("backup_"))
                {
                    string targetDir = Path.Combine(backupDir, folderName);
                    CopyDirectory(dir, targetDir, true);
                }
            }
            // The count covers top-level files only, not files copied inside subfolders.
            Log($"{backedUp} fichiers sauvegardés.");
            return backupDir;
        }

        /// <summary>
        /// Creates the target, overwrites same-named files and leaves extra target files alone;
        /// with recursive false only the top level is copied.
        /// </summary>
        private void CopyDirectory(string source, string target, bool recursive)
        {
            Directory.CreateDirectory(target);
            foreach (var file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            }
            if (recursive)
            {
                foreach (var dir in Directory.GetDirectories(source))
                {
                    CopyDirectory(dir, Path.Combine(target, Path.GetFileName(dir)), true);
                }
            }
        }

        /// <summary>
        /// Overlays the backup onto the target with overwrite, removing nothing, and a copy error
        /// propagates to the caller.
        /// </summary>
        private void RestoreFromBackup(string backupDir, string targetDir)
        {
            // A missing backup folder makes this a no-op.
            if (!Directory.Exists(backupDir)) return;

            Log("Restauration en cours...");
            foreach (var file in Directory.GetFiles(backupDir))
            {
                string fileName = Path.GetFileName(file);
                string dest = Path.Combine(targetDir, fileName);
                File.Copy(file, dest, true);
            }
            foreach (var dir in Directory.GetDirectories(backupDir))
            {
                string dirName = Path.GetFileName(dir);
                CopyDirectory(dir, Path.Combine(targetDir, dirName), true);
            }
            Log("Restauration terminée.");
        }

        /// <summary>
        /// Writes three CRLF-terminated lines such as "Version: v1.2"; errors are only logged, so
        /// this step never fails the update.
        /// </summary>
        private void UpdateVersionFile(string folder, string version)
        {
            try
            {
                string versionFile = Path.Combine(folder, "app-version.txt");
                string content = $"Version: {version}\r\nUpdated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\r\nUpdateType: FullApplication\r\n";
                File.WriteAllText(versionFile, content);
            }
            catch (Exception ex)
            {
                Log($"⚠ Fichier version : {ex.Message}");
            }
        }

        /// <summary>
        /// Requires strictly more free space than asked; any exception while reading the drive
        /// returns true, which skips the check.
        /// </summary>
        private bool HasEnoughDiskSpace(string folder, long requiredBytes)
        {
            try
            {
                var drive = new DriveInfo(Path.GetPathRoot(folder));
                return drive.AvailableFreeSpace > requiredBytes;
            }
            catch { return true; }
        }

        // --- LOGGING UNIFIÉ ---
        private void Log(string message)
        {
            // Entries carry the time of day only; the file name carries the date.
            string timestamped = $"[{DateTime.Now:HH:mm:ss}] {message}";

            // 1. Affichage GUI (thread-safe)
            Dispatcher.Invoke(() =>
            {
                // Dispatcher.Invoke runs synchronously, inline when already on the UI thread, so
                // log lines appear in call order.
                LogTextBox.AppendText(timestamped + Environment.NewLine);
                LogTextBox.ScrollToEnd();
            });

            // 2. Écriture dans le fichier temp (diagnostic après crash)
            if (!string.IsNullOrEmpty(_logFilePath))
            {
                try
                {
                    // The file is reopened for every message; write errors are swallowed so
                    // logging never interrupts the update.
                    File.AppendAllText(_logFilePath, timestamped + Environment.NewLine);
                }
                catch { /* non bloquant */ }
            }
        }

        /// <summary>
        /// The message box is shown inside Invoke, so the caller blocks until it is dismissed.
        /// </summary>
        private void ShowError(string message)
        {
            Dispatcher.Invoke(() =>
            {
                Log($"❌ {message}");
                StatusText.Text = "Error - See details";
                ProgressBar.IsIndeterminate = false;
                ActionButton.Content = "Close";
                MessageBox.Show(message, "Update Error", MessageBoxButton.OK, MessageBoxImage.Error);
            });
        }

        /// <summary>
        /// The button has three modes: close when arguments were missing, offer cancellation while
        /// running, and launch the application once finished.
        /// </summary>
        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_exeFolder) || string.IsNullOrEmpty(_exeToLaunch))
            {
                Close();
                return;
            }

            if (!_updateCompleted)
            {
                // Cancelling only signals the token; the window stays open and Loaded's catch
                // later sets the status and button text.
                if (_cts != null && !_cts.IsCancellationRequested &&
                    MessageBox.Show("The update is not finished. Do you really want to cancel?",
                        "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    _cts.Cancel();
                return;
            }

            // UseShellExecute starts the executable as the shell would, with the install folder as
            // working directory.
            string appPath = Path.Combine(_exeFolder, _exeToLaunch);
            if (File.Exists(appPath))
            {
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = appPath,
                        WorkingDirectory = _exeFolder,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Failed to launch application: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                MessageBox.Show($"Application {_exeToLaunch} not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // The window closes whether or not the launch succeeded.
            Close();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Permettre la fermeture seulement si la mise à jour est terminée ou annulée volontairement
            if (!_updateCompleted && _cts != null && !_cts.IsCancellationRequested)
            {
                // Closing mid-update asks the same question as the button; answering No keeps the
                // window open.
                var result = MessageBox.Show("The update is not finished. Do you really want to cancel?",
                    "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.No)
                {
                    e.Cancel = true;
                    return;
                }
                // Closing continues right after the cancel request; the running update is not
                // awaited.
                _cts.Cancel();
            }
            base.OnClosing(e);
        }
    }
}
