/*
 * Builds a list of folders that hold the game client and checks whether one folder is a usable
 * install. DetectInstalledClients gathers candidate folders from saved settings, a fixed
 * local-app-data path, registry values, one account-specific folder, the launcher's own folder and
 * its parent, user folders and well-known folders on fixed drives. It then keeps only the folders
 * that have the bin32 executable. ValidateClient runs checks in a fixed order and stops at the
 * first fatal one. The result records a state, issues and informational details in a
 * ClientValidationResult.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using DalvaRio.Launcher.Core.Models;
using Microsoft.Win32;

namespace DalvaRio.Launcher.Core.Services;

/// <summary>
/// Результат валидации файлового клиента игры ArcheAge.
/// </summary>
public sealed class ClientValidationResult
{
    /// <summary>
    /// Set to true only at the very end of ValidateClient, after every fatal check has passed.
    /// </summary>
    public bool IsValid { get; set; }
    public ClientStatusState State { get; set; }
    public string ClientDirectory { get; set; } = "";
    public string ClientExePath { get; set; } = "";
    /// <summary>
    /// Holds TargetRevision, "1.2 (совместим)" or "1.2", depending on what the executable's version
    /// resource and the folder name reveal.
    /// </summary>
    public string DetectedRevision { get; set; } = "";
    /// <summary>
    /// Stays 0 when the drive query fails or the path has no root, so the label then reads "0.00
    /// ГБ".
    /// </summary>
    public long FreeSpaceBytes { get; set; }
    /// <summary>
    /// Zero means the archive was not found, and GamePakSizeLabel reports that instead of a size.
    /// </summary>
    public long GamePakSizeBytes { get; set; }
    /// <summary>
    /// Issues collects problems, some of which end validation early; Details collects informational
    /// lines, including the low-disk-space warning.
    /// </summary>
    public List<string> Issues { get; } = new();
    public List<string> Details { get; } = new();

    /// <summary>
    /// Divides by 2^30, so 3221225472 bytes show as "3.00 ГБ"; the decimal separator follows the
    /// current culture.
    /// </summary>
    public string FreeSpaceLabel => $"{FreeSpaceBytes / (1024.0 * 1024 * 1024):F2} ГБ";
    public string GamePakSizeLabel => GamePakSizeBytes > 0
        ? $"{GamePakSizeBytes / (1024.0 * 1024 * 1024):F2} ГБ"
        : "не найден";
}

/// <summary>
/// Stateless helpers; every probe swallows its own exceptions so that a missing key, a denied
/// folder or a drive that is not ready never aborts detection or validation.
/// </summary>
public static class ClientInstallationService
{
    // Ревизия клиента — клиент версии 1.2 с ревизией r208022.
    public const string TargetRevision = "r208022";

    // Минимальное свободное место (2 ГБ) для обновлений файлового клиента.
    public const long MinimumFreeSpaceBytes = 2L * 1024 * 1024 * 1024;

    /// <summary>
    /// Автоматически сканирует реестр Windows и стандартные папки, ища папку игры.
    /// </summary>
    public static List<string> DetectInstalledClients()
    {
        // The case-insensitive set lets the same folder found by several probes count once when
        // the spelling differs only in letter case.
        var results = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 1. Проверяем сохранённый путь в настройках
        try
        {
            // Candidates from settings are added only when both the resolved folder and the
            // resolved executable exist on disk.
            var settings = Config.LauncherSettings.Load();
            if (!string.IsNullOrWhiteSpace(settings.GameInstallPath))
            {
                var (dir, exe) = Config.LauncherSettings.ResolveGamePaths(settings.GameInstallPath);
                if (Directory.Exists(dir) && File.Exists(exe))
                    results.Add(dir);
            }
            if (!string.IsNullOrWhiteSpace(settings.ClientExePath))
            {
                var (dir, exe) = Config.LauncherSettings.ResolveGamePaths(settings.ClientExePath);
                if (Directory.Exists(dir) && File.Exists(exe))
                    results.Add(dir);
            }
        }
        catch { }

        // 2. Проверяем стандартный путь установки лаунчера (%LocalAppData%\Programs\ArcheAge Classic RU\Game).
        try
        {
            // Probes the fixed folder under the local application data directory.
            var launcherStyleBase = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", "ArcheAge Classic RU", "Game");
            var (dir, exe) = Config.LauncherSettings.ResolveGamePaths(launcherStyleBase);
            if (Directory.Exists(dir) && File.Exists(exe))
                results.Add(dir);
        }
        catch { }

        // 3. Проверяем записи в реестре Windows
        CheckRegistryPath(Registry.CurrentUser, @"Software\DalvaRio", "ClientPath", results);
        // Each lookup accepts a value that points either to the executable or to a folder, and
        // keeps it only if bin32 holds the executable; see CheckRegistryPath.
        CheckRegistryPath(Registry.CurrentUser, @"Software\DalvaRio", "GameInstallPath", results);
        CheckRegistryPath(Registry.LocalMachine, @"SOFTWARE\DalvaRio", "ClientPath", results);
        CheckRegistryPath(Registry.LocalMachine, @"SOFTWARE\DalvaRio", "Path", results);
        CheckRegistryPath(Registry.LocalMachine, @"SOFTWARE\ArcheAge", "Path", results);
        CheckRegistryPath(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\ArcheAge", "Path", results);
        CheckRegistryPath(Registry.CurrentUser, @"Software\ArcheAge", "Path", results);

        // 4. Проверяем путь разработчика (если запущено под учётной записью разработчика)
        if (string.Equals(Environment.UserName, "devuser", StringComparison.OrdinalIgnoreCase))
        {
            // This candidate is checked only for folder existence here; the final filter still
            // drops it when the executable is missing.
            var devPath = @"C:\Users\devuser\Games\AAEmu\source\.client_files\ArcheAge 1.2 (r208022) for AAEmu";
            if (Directory.Exists(devPath))
                results.Add(Path.GetFullPath(devPath));
        }

        // 5. Проверяем папку, где запущен сам лаунчер (и её родительскую папку)
        try
        {
            // Both the launcher's own folder and its parent are tried, so a launcher placed inside
            // or beside the client folder can find it.
            var baseDir = AppContext.BaseDirectory;
            if (!string.IsNullOrEmpty(baseDir))
            {
                var (dir, exe) = Config.LauncherSettings.ResolveGamePaths(baseDir);
                if (Directory.Exists(dir) && File.Exists(exe))
                    results.Add(dir);

                // GetParent can return null for a root directory; the null-conditional and the
                // empty check skip the parent probe in that case.
                var parent = Directory.GetParent(baseDir)?.FullName;
                if (!string.IsNullOrEmpty(parent))
                {
                    var (dirP, exeP) = Config.LauncherSettings.ResolveGamePaths(parent);
                    if (Directory.Exists(dirP) && File.Exists(exeP))
                        results.Add(dirP);
                }
            }
        }
        catch { }

        // 6. Проверяем популярные папки
        try
        {
            // The profile Desktop and the DesktopDirectory special folder are often the same path;
            // the set removes the duplicate.
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var commonDirs = new[]
            {
                Path.Combine(userProfile, "Downloads"),
                Path.Combine(userProfile, "Desktop"),
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
            };

            foreach (var dir in commonDirs)
            {
                if (!Directory.Exists(dir)) continue;
                
                // Each folder gets its own try, so one unreadable folder does not stop the scan of
                // the others.
                try
                {
                    // Проверяем саму папку Downloads (или Desktop)
                    var (dirRes, exeRes) = Config.LauncherSettings.ResolveGamePaths(dir);
                    if (Directory.Exists(dirRes) && File.Exists(exeRes))
                        results.Add(dirRes);

                    // Просматриваем подпапки только верхнего уровня (безопасно)
                    var subDirs = Directory.GetDirectories(dir, "*arche*", SearchOption.TopDirectoryOnly);
                    foreach (var sub in subDirs)
                    {
                        var (subRes, subExe) = Config.LauncherSettings.ResolveGamePaths(sub);
                        if (Directory.Exists(subRes) && File.Exists(subExe))
                            results.Add(subRes);
                    }
                }
                catch { }
            }
        }
        catch { }

        // 7. Проверяем все локальные диски (C:\ — D:\ — E:\ и т.д.) безопасно и быстро (без рекурсивного обхода всех файлов)
        try
        {
            // Only direct known paths and one level of subfolders are probed on each drive, which
            // keeps the scan from walking whole disks.
            var drives = DriveInfo.GetDrives();
            foreach (var drive in drives)
            {
                // Removable, network and optical drives and drives that are not ready are skipped.
                if (!drive.IsReady || drive.DriveType != DriveType.Fixed) continue;

                var root = drive.RootDirectory.FullName; // e.g. "D:\\"

                // Известные папки установки на диске
                var commonDiskDirs = new[]
                {
                    Path.Combine(root, "Games", "DalvaRio"),
                    Path.Combine(root, "Games", "ArcheAge Classic"),
                    Path.Combine(root, "Games", "ArcheAge 1.2 (r208022) for AAEmu"),
                    Path.Combine(root, "Games", "ArcheAge"),
                    Path.Combine(root, "Games", "DalvaRioRU"),
                    Path.Combine(root, "Games", "AAEmu"),
                    Path.Combine(root, "DalvaRio"),
                    Path.Combine(root, "ArcheAge"),
                    Path.Combine(root, "ArcheAge 1.2 (r208022) for AAEmu"),
                    Path.Combine(root, "DalvaRioRU"),
                    Path.Combine(root, "Program Files", "DalvaRio"),
                    Path.Combine(root, "Program Files", "ArcheAge"),
                    Path.Combine(root, "Program Files (x86)", "ArcheAge")
                };

                // Each known path gets its own try, so one bad path does not end the probes left
                // on that drive.
                foreach (var diskDir in commonDiskDirs)
                {
                    try
                    {
                        var (diskRes, diskExe) = Config.LauncherSettings.ResolveGamePaths(diskDir);
                        if (Directory.Exists(diskRes) && File.Exists(diskExe))
                            results.Add(diskRes);
                    }
                    catch { }
                }

                // Также сканируем подпапки в папке Games (безопасно, без рекурсии)
                try
                {
                    // Subfolders of Games are matched case-insensitively on Windows against
                    // "*arche*" at the top level only.
                    var gamesDir = Path.Combine(root, "Games");
                    if (Directory.Exists(gamesDir))
                    {
                        var subDirs = Directory.GetDirectories(gamesDir, "*arche*", SearchOption.TopDirectoryOnly);
                        foreach (var sub in subDirs)
                        {
                            var (diskRes, diskExe) = Config.LauncherSettings.ResolveGamePaths(sub);
                            if (Directory.Exists(diskRes) && File.Exists(diskExe))
                                results.Add(diskRes);
                        }
                    }
                }
                catch { }
            }
        }
        catch { }

        // Final filter keeps only folders whose bin32 subfolder holds the executable; a HashSet
        // does not define an enumeration order, so callers should not rely on the order of the
        // list.
        return results.Where(p => File.Exists(Path.Combine(p, "bin32", "archeage.exe"))).ToList();
    }

    /// <summary>
    /// Reads one string value and adds it to results after normalising it to the client root
    /// folder; values of other types are ignored because the "as string" cast yields null.
    /// </summary>
    private static void CheckRegistryPath(RegistryKey rootKey, string subKeyName, string valueName, HashSet<string> results)
    {
        try
        {
            using var key = rootKey.OpenSubKey(subKeyName);
            if (key != null)
            {
                var val = key.GetValue(valueName) as string;
                if (!string.IsNullOrWhiteSpace(val))
                {
                    // A value naming a file is reduced to its folder. For example,
                    // "D:\Games\X\bin32\archeage.exe" becomes "D:\Games\X\bin32", and the next
                    // step lifts it to "D:\Games\X".
                    var dir = File.Exists(val) ? Path.GetDirectoryName(val) : val;
                    if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                    {
                        // A path that already ends in bin32 is moved up one level so the bin32
                        // executable check is made from the client root.
                        if (dir.EndsWith("bin32", StringComparison.OrdinalIgnoreCase))
                            dir = Path.GetDirectoryName(dir);
                        if (dir != null && File.Exists(Path.Combine(dir, "bin32", "archeage.exe")))
                            results.Add(Path.GetFullPath(dir));
                    }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Выполняет полную проверку целостности и структуры клиента игры.
    /// </summary>
    public static ClientValidationResult ValidateClient(string path)
    {
        // Checks run in order: path, executable, executable size, revision, engine libraries, main
        // archive, database file, free space. A fatal failure returns at once with State set, and
        // IsValid stays false.
        var result = new ClientValidationResult();

        // A null, empty or whitespace path is reported as not installed and nothing touches the
        // disk.
        if (string.IsNullOrWhiteSpace(path))
        {
            result.State = ClientStatusState.NotInstalled;
            result.Issues.Add("Путь к клиенту игры не указан.");
            return result;
        }

        var (dir, exePath) = Config.LauncherSettings.ResolveGamePaths(path);
        // Only when neither the resolved folder nor the executable exists is the install treated
        // as absent; otherwise later checks decide between InvalidPath and Corrupted.
        if (!Directory.Exists(dir) && !File.Exists(exePath))
        {
            result.State = ClientStatusState.NotInstalled;
            result.Issues.Add("Указанный путь не существует: " + path);
            return result;
        }

        result.ClientDirectory = dir;
        result.ClientExePath = exePath;

        // 1. Проверяем наличие archeage.exe
        if (!File.Exists(exePath))
        {
            result.State = ClientStatusState.InvalidPath;
            result.Issues.Add("Файл bin32\\archeage.exe не найден по пути: " + dir);
            return result;
        }

        var exeInfo = new FileInfo(exePath);
        result.Details.Add($"Исполняемый файл: {exeInfo.Name} ({exeInfo.Length / (1024.0 * 1024):F2} МБ, {exeInfo.Length:N0} байт)");

        // An executable under 102400 bytes (100 KB) is reported as corrupted.
        if (exeInfo.Length < 1024 * 100)
        {
            result.State = ClientStatusState.Corrupted;
            result.Issues.Add($"Файл archeage.exe повреждён или пуст ({exeInfo.Length} байт).");
            return result;
        }

        // 2. Детектируем ревизию клиента через версию PE-ресурса archeage.exe.
        try
        {
            // The version resource is read only for labelling; any failure here falls back to
            // "1.2" and validation continues.
            var versionInfo = FileVersionInfo.GetVersionInfo(exePath);
            var fileVersion = versionInfo.FileVersion ?? "";
            var productVersion = versionInfo.ProductVersion ?? "";
            var internalName = versionInfo.InternalName ?? "";
            var description = versionInfo.FileDescription ?? "";
            var company = versionInfo.CompanyName ?? "";

            result.Details.Add($"Версия PE: {fileVersion} / {productVersion} ({internalName}, {company})");

            // Matches the description, internal name or company name of the executable's version
            // resource, case-insensitively.
            bool isArcheAge = description.Contains("ArcheAge", StringComparison.OrdinalIgnoreCase)
                || internalName.Contains("X2 Client", StringComparison.OrdinalIgnoreCase)
                || company.Contains("XLGames", StringComparison.OrdinalIgnoreCase);

            // The revision counts as matched when it appears in the file version, the product
            // version or the folder path; only the path comparison ignores case.
            if (fileVersion.Contains(LauncherProduct.ClientRevision) || productVersion.Contains(LauncherProduct.ClientRevision) || dir.Contains(LauncherProduct.ClientRevision, StringComparison.OrdinalIgnoreCase))
                result.DetectedRevision = TargetRevision;
            else if (isArcheAge)
                result.DetectedRevision = "1.2 (совместим)";
            else
                result.DetectedRevision = "1.2";
        }
        catch
        {
            // Fallback when the version resource cannot be read.
            result.DetectedRevision = "1.2";
        }

        // 3. Проверяем наличие библиотек CryEngine
        var binPath = Path.GetDirectoryName(exePath) ?? dir;
        // Any one of the three engine libraries next to the executable is enough.
        bool hasCryAction = File.Exists(Path.Combine(binPath, "cryaction.dll")) ||
                            File.Exists(Path.Combine(binPath, "cry3dengine.dll")) ||
                            File.Exists(Path.Combine(binPath, "crysystem.dll"));

        // Missing libraries are recorded as an issue, but State is not changed and the checks go
        // on, so the result can still end as Ready.
        if (!hasCryAction)
        {
            result.Issues.Add("В папке bin32 не обнаружены ключевые библиотеки CryEngine (cryaction.dll/cry3dengine.dll).");
        }

        // 4. Проверяем наличие архива game_pak
        var gamePakPath = Path.Combine(dir, "game_pak");
        // The main archive sits directly in the client root, not in bin32; when it is absent the
        // result is InvalidPath.
        if (File.Exists(gamePakPath))
        {
            var pakInfo = new FileInfo(gamePakPath);
            result.GamePakSizeBytes = pakInfo.Length;
            result.Details.Add($"Основной архив: game_pak ({result.GamePakSizeLabel})");

            // The threshold is 5 × 2^30 = 5368709120 bytes; a smaller archive ends validation as
            // Corrupted.
            if (pakInfo.Length < 5L * 1024 * 1024 * 1024) // меньше 5 ГБ — подозрительно
            {
                result.State = ClientStatusState.Corrupted;
                result.Issues.Add($"Архив game_pak слишком мал ({result.GamePakSizeLabel}). Ожидается не менее 15 ГБ.");
                return result;
            }
        }
        else
        {
            result.State = ClientStatusState.InvalidPath;
            result.Issues.Add("Основной архив game_pak не найден в папке игры.");
            return result;
        }

        // 5. Ищем compact.sqlite3 в game/ или в корне клиента.
        //    Отсутствие файла — допустимый сценарий.
        var gameSqlitePath = Path.Combine(dir, "game", "compact.sqlite3");
        var rootSqlitePath = Path.Combine(dir, "compact.sqlite3");
        // The copy in the game subfolder is checked first and reported instead of a root copy;
        // finding neither adds nothing.
        if (File.Exists(gameSqlitePath))
            result.Details.Add("Обнаружен compact.sqlite3 в game/ (VFS Priority 0).");
        else if (File.Exists(rootSqlitePath))
            result.Details.Add("Обнаружен compact.sqlite3 в корне клиента.");

        // 6. Проверяем свободное место на диске (минимум 2 ГБ для работы обновлений клиента)
        try
        {
            // The free space of the drive that holds the client folder is measured; a path with no
            // root skips this step.
            var rootPath = Path.GetPathRoot(dir);
            if (!string.IsNullOrEmpty(rootPath))
            {
                var driveInfo = new DriveInfo(rootPath);
                result.FreeSpaceBytes = driveInfo.AvailableFreeSpace;
                result.Details.Add($"Свободное место на диске {driveInfo.Name}: {result.FreeSpaceLabel}");

                // Below MinimumFreeSpaceBytes (2147483648 bytes) only a detail line is added, so
                // low space never blocks a Ready result.
                if (result.FreeSpaceBytes < MinimumFreeSpaceBytes)
                {
                    result.Details.Add($"Внимание: мало свободного места на диске ({result.FreeSpaceLabel}). Рекомендуется освободить место для обновлений.");
                }
            }
        }
        catch { }

        // Reached only when no fatal check returned early; issues that are not fatal may still be
        // listed.
        result.State = ClientStatusState.Ready;
        result.IsValid = true;
        return result;
    }
}
