/*
 * Replaces an installed application's files with a new set from a source folder, then starts a
 * given executable. Main reads --pid, --source, --target and --restart, waits for the process with
 * that id to exit (killing it if needed), and calls CopyDirectoryWithBackup. That method walks the
 * source tree, copies each target file it is about to overwrite into a .update-backup folder under
 * the target, and records the pair in a list shared with Main. If any step throws, Main copies the
 * recorded backups back over their targets and still starts the executable. The exit code is 0 on
 * success, 1 for a missing or invalid directory and 2 after a rollback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Threading;

namespace DalvaRio.Updater;

public static class Program
{
    /// <summary>
    /// Appends one timestamped line to updater.log under the user's local application data folder,
    /// creating the folder on each call; every exception is swallowed, so logging can never abort
    /// an update or a rollback.
    /// </summary>
    private static void Log(string message)
    {
        try
        {
            var logDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MiroTix", "Logs");
            Directory.CreateDirectory(logDir);
            var logFile = Path.Combine(logDir, "updater.log");
            File.AppendAllText(logFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}");
        }
        catch
        {
            // Игнорируем ошибки записи лога
        }
    }

    /// <summary>
    /// The order of steps matters: the old process must be gone before copying, because files it
    /// holds open cannot be replaced, and each backup is taken before its overwrite so the catch
    /// block has something to restore.
    /// </summary>
    public static int Main(string[] args)
    {
        Log("==================================================");
        Log("Updater started with args: " + string.Join(" ", args));

        int targetPid = 0;
        string? sourceDir = null;
        string? targetDir = null;
        string? restartExe = null;

        // Консольный парсинг argv: --pid, --source, --target, --restart
        for (int i = 0; i < args.Length; i++)
        {
            // Flags match without regard to case and take the next argument as their value, which
            // ++i consumes so it is not read as a flag; a flag in last position or any unknown
            // argument is ignored, and a repeated flag keeps its last value.
            if (args[i].Equals("--pid", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                // On non-numeric input TryParse leaves targetPid at 0, which skips the wait below.
                int.TryParse(args[++i], out targetPid);
            }
            else if (args[i].Equals("--source", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                sourceDir = args[++i];
            }
            else if (args[i].Equals("--target", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                targetDir = args[++i];
            }
            else if (args[i].Equals("--restart", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                restartExe = args[++i];
            }
        }

        // Both directories must already exist; nothing is touched before returning 1.
        if (string.IsNullOrWhiteSpace(sourceDir) || !Directory.Exists(sourceDir) ||
            string.IsNullOrWhiteSpace(targetDir) || !Directory.Exists(targetDir))
        {
            Log($"[FATAL] Invalid directories: source='{sourceDir}', target='{targetDir}'");
            return 1;
        }

        // 1. Ожидание полного закрытия основного лаунчера
        if (targetPid > 0)
        {
            Log($"Waiting for parent process PID {targetPid} to terminate...");
            try
            {
                // GetProcessById throws ArgumentException when no process with that id is running,
                // which the first catch treats as already exited.
                var process = Process.GetProcessById(targetPid);
                if (!process.HasExited)
                {
                    // Ждем до 15 секунд
                    if (!process.WaitForExit(15000))
                    {
                        // After the 15 s timeout the process is killed and given up to 3 s more; a
                        // failed kill is ignored and copying proceeds, relying on the per-file
                        // retries.
                        Log($"Parent process PID {targetPid} did not exit after 15s. Forcing kill...");
                        try
                        {
                            process.Kill();
                            // Небольшая пауза после принудительного убийства для освобождения дескрипторов
                            process.WaitForExit(3000);
                        }
                        catch { }
                    }
                }
                Log($"Parent process PID {targetPid} has terminated.");
            }
            catch (ArgumentException)
            {
                Log($"Parent process PID {targetPid} was already terminated.");
            }
            catch (Exception ex)
            {
                Log("Warning waiting for process: " + ex.Message);
            }
        }

        // Даем ОС 800 мс чистый шанс полностью снять блокировки NTFS
        Thread.Sleep(800);

        // The backup folder sits inside the target directory itself.
        var backupRoot = Path.Combine(targetDir, ".update-backup");
        // Filled by CopyDirectoryWithBackup with one entry per target file that existed and was
        // backed up, in copy order; files new to the target get no entry.
        var changedFiles = new List<(string Target, string Backup)>();

        try
        {
            // A backup left by an earlier run is deleted first; if that delete fails,
            // CreateDirectory simply reuses the existing folder.
            if (Directory.Exists(backupRoot))
            {
                try { Directory.Delete(backupRoot, true); } catch { }
            }
            Directory.CreateDirectory(backupRoot);
            Log("Backup directory created at: " + backupRoot);

            Log($"Copying files from '{sourceDir}' to '{targetDir}'...");
            CopyDirectoryWithBackup(sourceDir, targetDir, backupRoot, changedFiles);
            Log($"Files successfully copied ({changedFiles.Count} files updated/backed up).");

            // Удаление временных папок
            try
            {
                // Backups are removed only after every file has copied, and a cleanup failure is
                // ignored because the update itself has succeeded.
                if (Directory.Exists(backupRoot))
                {
                    Directory.Delete(backupRoot, true);
                }
                Log("Backup directory cleaned up.");
            }
            catch { }

            try
            {
                // The source folder is deleted only on this success path, so after a failed run it
                // is left in place.
                Directory.Delete(sourceDir, true);
                Log("Source extraction directory cleaned up.");
            }
            catch { }

            // Перезапуск
            if (!string.IsNullOrWhiteSpace(restartExe) && File.Exists(restartExe))
            {
                // Started through the shell with the target as working directory.
                Log($"Restarting launcher: '{restartExe}' in '{targetDir}'...");
                var info = new ProcessStartInfo
                {
                    FileName = restartExe,
                    WorkingDirectory = targetDir,
                    UseShellExecute = true
                };
                // Every file is already in place, so a failed restart is logged and the update
                // still counts as a success.
                try
                {
                    Process.Start(info);
                    Log("Launcher restarted successfully.");
                }
                catch (Exception ex)
                {
                    Log("[WARNING] Launcher restart failed: " + ex.Message);
                }
            }
            else
            {
                // Reached both when --restart was not given and when its path does not exist; the
                // run still returns 0.
                Log("[WARNING] Restart target not found: '" + restartExe + "'");
            }

            Log("Updater completed successfully with exit code 0.");
            return 0;
        }
        catch (Exception ex)
        {
            // Everything thrown from backup creation or copying lands here, including the last
            // failed attempt of a file copy.
            Log($"[ERROR] Update failed: {ex}. Starting rollback...");
            
            // Откат из бэкапа
            foreach (var entry in changedFiles)
            {
                try
                {
                    // Each recorded target is overwritten from its backup; a failure on one file
                    // is logged and the loop continues with the rest.
                    if (File.Exists(entry.Backup))
                    {
                        File.Copy(entry.Backup, entry.Target, overwrite: true);
                    }
                }
                catch (Exception rollbackEx)
                {
                    Log("Rollback error restoring '" + entry.Target + "': " + rollbackEx.Message);
                }
            }
            Log("Rollback completed.");
            
            // Перезапускаем старую версию даже при ошибке
            if (!string.IsNullOrWhiteSpace(restartExe) && File.Exists(restartExe))
            {
                try
                {
                    Log("Restarting original launcher after rollback: '" + restartExe + "'...");
                    var info = new ProcessStartInfo
                    {
                        FileName = restartExe,
                        WorkingDirectory = targetDir,
                        UseShellExecute = true
                    };
                    // A failed launch here is swallowed, and the exit code stays 2 either way.
                    Process.Start(info);
                }
                catch { }
            }
            
            return 2; // Код возврата о неудачном обновлении с откатом
        }
    }

    /// <summary>
    /// Mirrors the source tree onto target recursively, creating target and backup subfolders as
    /// needed, so source/a/b.dll goes to target/a/b.dll with its previous version saved as
    /// backup/a/b.dll. Files at each level are copied before descending into subfolders, and an
    /// exception leaves the list holding every backup taken so far.
    /// </summary>
    private static void CopyDirectoryWithBackup(
        string source,
        string target,
        string backup,
        List<(string Target, string Backup)> changedFiles)
    {
        Directory.CreateDirectory(target);
        Directory.CreateDirectory(backup);

        // Копируем файлы в корне
        foreach (var filePath in Directory.GetFiles(source))
        {
            var fileName = Path.GetFileName(filePath);
            var targetFile = Path.Combine(target, fileName);
            var backupFile = Path.Combine(backup, fileName);

            // The backup is made and recorded before the overwrite is attempted, so rollback can
            // restore the file even if that attempt fails.
            if (File.Exists(targetFile))
            {
                File.Copy(targetFile, backupFile, overwrite: true);
                changedFiles.Add((targetFile, backupFile));
            }

            // Безопасное копирование файла с 10 попытками ожидания снятия NTFS-блокировок (до 4 секунд)
            bool copied = false;
            // Up to ten copy attempts with 400 ms sleeps between them, which is nine waits or 3.6
            // s in total; the filter lets the tenth failure's exception escape to Main's catch
            // instead of sleeping again.
            for (int attempt = 1; attempt <= 10; attempt++)
            {
                try
                {
                    File.Copy(filePath, targetFile, true);
                    copied = true;
                    break;
                }
                catch when (attempt < 10)
                {
                    Thread.Sleep(400);
                }
            }

            if (!copied)
            {
                throw new IOException("Не удалось заменить файл '" + targetFile + "' после 10 попыток.");
            }
        }

        // Рекурсивно копируем поддиректории
        foreach (var dirPath in Directory.GetDirectories(source))
        {
            var dirName = Path.GetFileName(dirPath);
            // A source subfolder named .update-backup, matched without regard to case, is skipped,
            // so it is never copied into the target or nested into the backup tree.
            if (dirName.Equals(".update-backup", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var targetDirPath = Path.Combine(target, dirName);
            var backupDirPath = Path.Combine(backup, dirName);

            CopyDirectoryWithBackup(dirPath, targetDirPath, backupDirPath, changedFiles);
        }
    }
}
