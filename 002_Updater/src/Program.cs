/*
 * Updates an installed application in place from an HTTP server, working in the folder the updater
 * runs from. Main first sets up a per-run log file in the user's Downloads folder, then runs
 * MainAsync. MainAsync waits for the target application to exit, copies the current folder into a
 * backup_ directory, downloads a zip, extracts it to a fresh temp folder, and moves each extracted
 * file over the installed one. If any move fails, or the target exe is missing afterwards, the
 * backup is copied back; otherwise a version file is written and the exe is started. Log and
 * LogError write to both console and file, and LogError sets the shared hasError flag that Main
 * reads before exiting.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Updater
{
    class Program
    {
        /// <summary>
        /// Stays null until InitializeLog succeeds, and is reset to null if log setup throws; Log
        /// and Pause skip all file output while it is null or empty.
        /// </summary>
        private static string logFilePath;
        /// <summary>
        /// Set by LogError and by both outer catch blocks. Main reads it after MainAsync, so a
        /// warning logged during a run that still returns 0 (such as the 60-second wait expiring)
        /// also triggers the pause prompt.
        /// </summary>
        private static bool hasError;

        /// <summary>
        /// The exit code is MainAsync's result, or 1 when an exception escapes it.
        /// </summary>
        static int Main(string[] args)
        {
            try
            {
                // Runs before MainAsync so that the argument and progress messages already reach
                // the file.
                InitializeLog();
                // Blocks on the async body because this Main is synchronous; exceptions from
                // MainAsync surface here and go to the catch below.
                int result = MainAsync(args).GetAwaiter().GetResult();

                // Pause waits for Enter so the console window stays open on a failure; a clean run
                // exits without waiting.
                if (hasError || result != 0)
                {
                    Pause();
                }

                return result;
            }
            catch (Exception ex)
            {
                // Reached for exceptions that MainAsync does not catch itself, such as one raised
                // before its own try block starts.
                hasError = true;
                LogError("❌ ERREUR CRITIQUE", ex);
                Console.WriteLine("💡 Conseil : fermez complètement l'application et réessayez.");
                Pause();
                return 1;
            }
        }

        // ============================================================
        // EN-TÊTE DU LOG
        // ============================================================
        private static void InitializeLog()
        {
            // Any failure here, such as no access to the profile folder, leaves logging
            // console-only rather than stopping the update.
            try
            {
                string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                Directory.CreateDirectory(downloads);
                // The seconds-resolution timestamp in the name gives each run its own file, which
                // Log then appends to.
                logFilePath = Path.Combine(downloads, $"updater-log-{DateTime.Now:yyyyMMdd_HHmmss}.txt");
                Log("═══════════════════════════════════════════════");
                Log($"  Full Application Updater - Compatible C# 7.3");
                Log("═══════════════════════════════════════════════");
                Log($"📅 Date : {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                Log($"📁 Dossier app : {AppDomain.CurrentDomain.BaseDirectory}");
                Log($"📄 Log : {logFilePath}");
                Log("");
            }
            catch
            {
                // Log's IsNullOrEmpty check turns file writes off from here on; any header lines
                // already written stay in the file.
                logFilePath = null;
            }
        }

        // ============================================================
        // PROGRAMME PRINCIPAL
        // ============================================================
        static async Task<int> MainAsync(string[] args)
        {
            Console.Title = "Full Application Updater";

            // Server URL and version are required; the exe name is optional.
            if (args.Length < 2)
            {
                LogError("❌ Arguments insuffisants");
                Log("Usage : Updater.exe <ServerUrl> <Version|latest> [ExeToLaunch]");
                Log("   Exemples :");
                Log("     Updater.exe http://localhost:8080 latest MyApp.exe");
                Log("     Updater.exe https://updates.example.com v1.5.2");
                return 1;
            }

            // Trailing slashes are removed so the joined URL has a single slash; for example
            // "base/" becomes "base" before "/latest/app-full.zip" is appended.
            string baseServerUrl = args[0].TrimEnd('/');
            string version = args[1];
            // The same name also drives the process wait in step 1 and the launch in step 8.
            string exeToLaunch = args.Length > 2 ? args[2] : "MyApp.exe";
            string exeFolder = AppDomain.CurrentDomain.BaseDirectory;

            Log($"🎯 Serveur : {baseServerUrl}");
            Log($"🎯 Version : {version}");
            Log($"🎯 Exe cible : {exeToLaunch}");

            try
            {
                string downloadUrl;
                string zipName;
                string displayVersion;

                // A case-insensitive "latest" selects the latest path; any other value is treated
                // as a version tag.
                if (string.Equals(version, "latest", StringComparison.OrdinalIgnoreCase))
                {
                    // /updates/FullApplication/latest/app-full.zip
                    downloadUrl = $"{baseServerUrl}/latest/app-full.zip";
                    zipName = "app-latest-full.zip";
                    displayVersion = "latest";
                }
                else
                {
                    // /updates/FullApplication/versions/v1.7.0/app-full.zip
                    string ver = version.StartsWith("v") ? version.Substring(1) : version;
                    // Only a lowercase leading "v" is stripped and then re-added, so "v1.5.2" and
                    // "1.5.2" both give versions/v1.5.2/app-full.zip and the zip name
                    // app-v1.5.2-full.zip.
                    downloadUrl = $"{baseServerUrl}/versions/v{ver}/app-full.zip";
                    zipName = $"app-v{ver}-full.zip";
                    displayVersion = $"v{ver}";
                }

                // The zip is saved inside the app folder. CreateBackup skips .zip names, and the
                // cleanup step deletes the zip.
                string zipPath = Path.Combine(exeFolder, zipName);

                Log("");
                Log($"🎯 Mise à jour vers : {displayVersion}");
                Log($"📥 URL : {downloadUrl}");
                Log("");

                // 1. ATTENDRE QUE L'APPLICATION SOIT COMPLETEMENT FERMÉE
                // On attend TOUS les processus avec le même nom (évite PID invalide 3221225781)
                Log("⏳ Attente fermeture complète de l'application...");

                // GetProcessesByName matches names without an extension, so MyApp.exe becomes
                // MyApp. Every process with that name counts, not a single PID.
                string appProcessName = Path.GetFileNameWithoutExtension(exeToLaunch);
                DateTime startTime = DateTime.Now;
                // With an 800 ms poll, the 60-second ceiling allows about 75 checks.
                DateTime timeout = startTime.AddSeconds(60);
                int dots = 0;

                while (Process.GetProcessesByName(appProcessName).Length > 0)
                {
                    if (DateTime.Now > timeout)
                    {
                        LogError("⚠ Délai de 60 secondes dépassé");
                        Log("   Certains fichiers risquent d'être verrouillés");
                        // The update continues after the timeout; files still locked then show up
                        // as move failures in step 5, which lead to a restore.
                        break;
                    }
                    Console.Write(".");
                    dots++;
                    // Starts a new console line every 50 dots, which is about every 40 seconds.
                    if (dots % 50 == 0)
                    {
                        Console.WriteLine();
                    }
                    await Task.Delay(800);
                }
                Console.WriteLine();
                Log("✅ Application fermée");
                Log("");

                // 2. CRÉER LE BACKUP
                Log("📂 Création du backup...");
                // Taken once the app has exited, so its files can be read, and before any
                // installed file is replaced.
                string backupDir = CreateBackup(exeFolder);
                Log($"✅ Backup créé : {Path.GetFileName(backupDir)}");
                Log("");

                // 3. TÉLÉCHARGER
                Log("⬇ Téléchargement en cours...");
                byte[] data;
                try
                {
                    using (var client = new HttpClient())
                    {
                        // Raises HttpClient's default 100-second timeout so large packages can
                        // finish.
                        client.Timeout = TimeSpan.FromMinutes(15);
                        // The whole package is buffered in memory and then written to disk in one
                        // call.
                        data = await client.GetByteArrayAsync(downloadUrl);
                    }
                }
                catch (HttpRequestException hex)
                {
                    // Returns before any installed file is touched; the backup folder stays where
                    // it is.
                    LogError("❌ Erreur de téléchargement", hex);
                    Log($"💡 Vérifiez : {downloadUrl}");
                    return 1;
                }

                File.WriteAllBytes(zipPath, data);
                // Converts bytes to MB with two decimals; for example, 1,572,864 bytes gives 1.5.
                double fileSizeMB = Math.Round(data.Length / 1024.0 / 1024.0, 2);
                Log($"✅ Téléchargement terminé ({fileSizeMB} MB)");
                Log("");

                // 4. EXTRAIRE DANS DOSSIER TEMP (pour éviter verrouillages)
                Log("📦 Extraction dans dossier temporaire...");
                // The "N" GUID format (32 hex digits, no dashes) gives a new directory for each
                // run. This matters because ExtractToDirectory throws if a file it would write
                // already exists.
                string tempExtractDir = Path.Combine(
                    Path.GetTempPath(),
                    "update-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tempExtractDir);

                try
                {
                    // Extraction happens outside the app folder, so only the later per-file moves
                    // touch the installation.
                    System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, tempExtractDir);
                }
                catch (Exception ex)
                {
                    LogError("❌ Erreur lors de l'extraction du zip", ex);
                    Log($"💡 Le fichier zip est peut-être corrompu ({fileSizeMB} MB)");
                    // No installed file has changed at this point; the temp folder and the zip are
                    // left in place.
                    return 1;
                }

                // 5. MOVE SÉCURISÉ : Déplacer chaque fichier de Temp → App
                // Les vrais .dll de l'app ne sont plus verrouillés
                int movedCount = 0;
                int failedCount = 0;
                // AllDirectories lists nested files too, so the package's subfolder layout is kept
                // through relative paths.
                string[] allFiles = Directory.GetFiles(tempExtractDir, "*", SearchOption.AllDirectories);

                Log($"📋 {allFiles.Length} fichiers à traiter...");

                foreach (var filePath in allFiles)
                {
                    // The +1 skips the separator, so "<temp>\lib\x.dll" becomes "lib\x.dll", which
                    // is then re-rooted under exeFolder.
                    string relativePath = filePath.Substring(tempExtractDir.Length + 1);
                    string destPath = Path.Combine(exeFolder, relativePath);

                    // Ignorer Updater.exe (toujours en cours)
                    if (destPath.EndsWith("Updater.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        // The running updater's own exe cannot be replaced. Any path ending in
                        // Updater.exe keeps its installed copy and counts neither as moved nor as
                        // failed.
                        Log($" ⏭ Ignoré : {relativePath} (Updater protégé)");
                        continue;
                    }

                    // Créer le dossier cible
                    string destDir = Path.GetDirectoryName(destPath);
                    // Creates subfolders that the package adds and the installation lacks.
                    if (!Directory.Exists(destDir))
                    {
                        Directory.CreateDirectory(destDir);
                    }

                    try
                    {
                        // Remplacer le vieux fichier s'il existe
                        if (File.Exists(destPath))
                        {
                            // Deleted first because the two-argument File.Move throws when the
                            // destination already exists.
                            File.Delete(destPath);
                        }

                        // Déplacer le nouveau fichier
                        File.Move(filePath, destPath);
                        movedCount++;

                        // Prints one progress dot for every 20 files moved.
                        if (movedCount % 20 == 0)
                        {
                            Console.Write(".");
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one file is counted and the loop moves on, so every file is
                        // attempted; failedCount decides below whether to restore.
                        Log($"⚠ Échec : {relativePath} - {ex.Message}");
                        failedCount++;
                    }
                }

                Console.WriteLine();
                Log($"✅ {movedCount} fichiers mis à jour");

                if (failedCount > 0)
                {
                    LogError($"⚠ {failedCount} fichiers non déplacés");
                }

                Log("");

                // 6. NETTOYAGE
                Log("🧹 Nettoyage...");
                try
                {
                    // The temp folder is removed first; if that throws, deleting the zip is
                    // skipped. Either failure is only logged as partial cleanup.
                    Directory.Delete(tempExtractDir, recursive: true);
                    File.Delete(zipPath);
                    Log("✅ Nettoyage terminé");
                }
                catch (Exception ex)
                {
                    Log($"⚠ Nettoyage partiel : {ex.Message}");
                }

                // Un fichier non remplacé laisserait une installation mélangée : on restaure.
                if (failedCount > 0)
                {
                    Log("🔄 Restauration depuis backup...");
                    // Copies the backed-up files back over the same names. Files that the package
                    // added and the backup lacks stay in place.
                    RestoreFromBackup(backupDir, exeFolder);
                    return 1;
                }

                // 7. VERSION FILE
                UpdateVersionFile(exeFolder, displayVersion);

                // 8. LANCER L'APP
                string exePath = Path.Combine(exeFolder, exeToLaunch);
                Log("");
                Log($"🔍 Vérification : {exePath}");

                // Checks after the moves that the target exe is present; if it is missing, the
                // backup is restored.
                if (File.Exists(exePath))
                {
                    Log($"🚀 Lancement de {exeToLaunch}...");
                    try
                    {
                        // UseShellExecute starts the app through the shell as a separate process,
                        // so the updater can return right after.
                        var psi = new ProcessStartInfo
                        {
                            FileName = exePath,
                            WorkingDirectory = exeFolder,
                            UseShellExecute = true
                        };
                        Process.Start(psi);

                        Log("");
                        Log("🎉 Mise à jour terminée avec succès !");
                        // When file logging is off, logFilePath is null and this line shows no
                        // name.
                        Log($"📄 Log : {Path.GetFileName(logFilePath)}");
                        return 0;
                    }
                    catch (Exception ex)
                    {
                        LogError("❌ Impossible de lancer l'application", ex);
                        return 1;
                    }
                }
                else
                {
                    LogError($"❌ {exeToLaunch} introuvable après mise à jour !");
                    Log($"📁 Chemin : {exePath}");
                    Log("");
                    Log("🔄 Restauration depuis backup...");
                    RestoreFromBackup(backupDir, exeFolder);
                    return 1;
                }
            }
            catch (Exception ex)
            {
                // Catches everything not handled above, such as a CreateBackup, WriteAllBytes or
                // RestoreFromBackup exception; no restore runs from this path.
                hasError = true;
                LogError("❌ ERREUR durant la mise à jour", ex);
                return 1;
            }
        }

        // ============================================================
        // LOG ET AFFICHAGE
        // ============================================================
        private static void Log(string message)
        {
            // The same timestamped line goes to both the console and the file.
            string timestamp = $"[{DateTime.Now:HH:mm:ss}] {message}";
            Console.WriteLine(timestamp);

            if (!string.IsNullOrEmpty(logFilePath))
            {
                try
                {
                    // Each call opens, appends and closes the file, so it holds every message up
                    // to the last one. Write errors are swallowed so that logging never stops the
                    // update.
                    File.AppendAllText(logFilePath, timestamp + Environment.NewLine);
                }
                catch { }
            }
        }

        /// <summary>
        /// Always marks the run as failed through hasError, even when no exception is passed.
        /// </summary>
        private static void LogError(string message, Exception ex = null)
        {
            hasError = true;
            Log("");
            Log("═══════════════════════════════════════════════");
            Log(message);

            if (ex != null)
            {
                Log($"Type: {ex.GetType().Name}");
                Log($"Message: {ex.Message}");

                if (ex.InnerException != null)
                {
                    Log($"Inner: {ex.InnerException.Message}");
                }

                if (ex.StackTrace != null)
                {
                    Log("StackTrace:");
                    // Splits on both CRLF and LF and drops blank entries, so each stack frame
                    // becomes one indented log line.
                    string[] traceLines = ex.StackTrace.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var traceLine in traceLines)
                    {
                        Log($"  {traceLine.Trim()}");
                    }
                }
            }

            Log("═══════════════════════════════════════════════");
            Log("");
        }

        /// <summary>
        /// Prints the failure banner and blocks on ReadLine until Enter is pressed.
        /// </summary>
        private static void Pause()
        {
            Console.WriteLine("");
            Console.WriteLine("═══════════════════════════════════════════════");
            Console.WriteLine("❌ LA MISE À JOUR A ÉCHOUÉ");
            Console.WriteLine("═══════════════════════════════════════════════");

            if (!string.IsNullOrEmpty(logFilePath))
            {
                Console.WriteLine($"📄 Log complet dans Downloads :");
                Console.WriteLine($"   {Path.GetFileName(logFilePath)}");
                Console.WriteLine("");
            }

            Console.WriteLine("⌨ Appuyez sur ENTRÉE pour fermer...");
            Console.ReadLine();
        }

        // ============================================================
        // FONCTIONS UTILITAIRES
        // ============================================================
        private static string CreateBackup(string baseDir)
        {
            // Created inside the app folder with a seconds-resolution name. The "backup_" prefix
            // is what the skip checks below match, so earlier backups are not copied into new
            // ones.
            string backupDir = Path.Combine(baseDir, "backup_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            Directory.CreateDirectory(backupDir);

            int copiedFiles = 0;
            foreach (var file in Directory.GetFiles(baseDir))
            {
                string fileName = Path.GetFileName(file);

                // Ne pas sauvegarder Updater, les backups, ou les logs
                if (fileName.StartsWith("Updater", StringComparison.OrdinalIgnoreCase) ||
                    fileName.StartsWith("backup_") ||
                    fileName.EndsWith(".zip") ||
                    fileName.StartsWith("updater-log-"))
                {
                    // Skips files starting with Updater or backup_, .zip files and updater-log-
                    // files.
                    continue;
                }

                // Overwrites any file of the same name already in the backup folder.
                File.Copy(file, Path.Combine(backupDir, fileName), true);
                copiedFiles++;
            }

            // Subfolders are copied whole, except backup_ ones. copiedFiles counts only top-level
            // files, so the logged number leaves out files in subfolders.
            foreach (var dir in Directory.GetDirectories(baseDir))
            {
                string dirName = Path.GetFileName(dir);
                if (!dirName.StartsWith("backup_"))
                {
                    CopyDirectory(dir, Path.Combine(backupDir, dirName), recursive: true);
                }
            }

            Log($"   {copiedFiles} fichiers sauvegardés");
            return backupDir;
        }

        /// <summary>
        /// Overwrites app-version.txt with three lines each time; a write failure is only logged
        /// and does not fail the update.
        /// </summary>
        private static void UpdateVersionFile(string folder, string version)
        {
            try
            {
                string versionFile = Path.Combine(folder, "app-version.txt");
                File.WriteAllText(versionFile, 
                    $"Version: {version}\r\n" +
                    $"Updated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\r\n" +
                    $"UpdateType: FullApplication\r\n");
            }
            catch (Exception ex)
            {
                Log($"⚠ Version file : {ex.Message}");
            }
        }

        /// <summary>
        /// Copies depth-first, overwriting files of the same name. The target is created first, so
        /// empty source folders are reproduced too.
        /// </summary>
        private static void CopyDirectory(string source, string target, bool recursive)
        {
            Directory.CreateDirectory(target);

            foreach (var file in Directory.GetFiles(source))
            {
                string destFile = Path.Combine(target, Path.GetFileName(file));
                File.Copy(file, destFile, true);
            }

            if (recursive)
            {
                foreach (var dir in Directory.GetDirectories(source))
                {
                    string destDir = Path.Combine(target, Path.GetFileName(dir));
                    CopyDirectory(dir, destDir, true);
                }
            }
        }

        /// <summary>
        /// Returns without doing anything if the backup folder is missing.
        /// </summary>
        private static void RestoreFromBackup(string backupDir, string targetDir)
        {
            if (!Directory.Exists(backupDir))
            {
                return;
            }

            Log($"🔄 Restauration depuis {Path.GetFileName(backupDir)}");

            // Restore files
            foreach (var file in Directory.GetFiles(backupDir))
            {
                string fileName = Path.GetFileName(file);
                string destFile = Path.Combine(targetDir, fileName);
                // If a copy throws, for example because a file is still locked, the exception
                // leaves this method and is caught by MainAsync's outer catch.
                File.Copy(file, destFile, true);
                Log($" ↻ Restauré : {fileName}");
            }

            // Restore directories
            foreach (var dir in Directory.GetDirectories(backupDir))
            {
                string dirName = Path.GetFileName(dir);
                // Merges into any existing folder of the same name, overwriting matching files and
                // keeping the others.
                CopyDirectory(dir, Path.Combine(targetDir, dirName), true);
                Log($" ↻ Restauré dossier : {dirName}/");
            }

            Log("✅ Restauration terminée");
        }
    }
}
