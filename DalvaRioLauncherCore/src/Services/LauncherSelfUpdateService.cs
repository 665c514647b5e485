/*
 * Checks a server-hosted release manifest for a newer launcher, then downloads, verifies and
 * installs the update by handing it to a separate process. CheckForUpdateAsync fetches the JSON
 * manifest and a detached Base64 signature, rejects the update if the signature is missing or
 * fails, then builds a LauncherReleaseInfo and compares versions through NormalizeVersion.
 * DownloadAndApplyUpdateAsync takes that release, streams the zip into a fixed temp folder, checks
 * its SHA-256, extracts it and refuses packages older than the running executable. It then starts
 * either an updater helper copied into the temp folder or a generated cmd script. The script waits
 * for the current process id to exit before copying files, so a success result only means the
 * installer was started.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DalvaRio.Launcher.Core.Update;

namespace DalvaRio.Launcher.Core.Services;

public static class LauncherSelfUpdateService
{
    /// <summary>Префикс проверки подписи, различается по сообщению об ошибке.</summary>
    public const string SignaturePrefix = "[ПОДПИСЬ] ";

    /// <summary>
    /// Сверяет manifest-файл версии лаунчера на сервере с текущей локальной версией.
    /// Возвращает кортеж <c>(нужно обновление, информация о релизе, сообщение об ошибке)</c>.
    /// Тело манифеста проверяется подписью <c>launcher-release.sig</c>
    /// (защита от подмены на сервере); отсутствие/провал подписи — отказ.
    /// </summary>
    public static async Task<(bool UpdateNeeded, LauncherReleaseInfo? Release, string? ErrorMessage)> CheckForUpdateAsync(
        string websiteUrl,
        Version currentVersion,
        CancellationToken ct = default)
    {
        // One timestamp goes into both the manifest and signature URLs as a cache-busting query
        // value, so together with the no-cache headers neither request is served a stale copy.
        long timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        string manifestUrl = $"{websiteUrl.TrimEnd('/')}/downloads/launcher-release.json?t={timestamp}";

        try
        {
            // The 15-second timeout surfaces as an exception, which the outer catch turns into an
            // error message.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue
            {
                NoCache = true, NoStore = true, MustRevalidate = true
            };
            var response = await http.GetAsync(manifestUrl, ct);
            if (!response.IsSuccessStatusCode)
                return (false, null, $"Сервер вернул код {response.StatusCode}");

            // The body is kept as raw bytes because the signature is checked over exactly these
            // bytes, before any decoding or parsing.
            byte[] jsonBytes = await response.Content.ReadAsByteArrayAsync(ct);

            string sigUrl = $"{websiteUrl.TrimEnd('/')}/downloads/launcher-release.sig?t={timestamp}";
            string signatureBase64;
            try
            {
                var sigResponse = await http.GetAsync(sigUrl, ct);
                // Any non-success status counts as "unsigned" and is rejected; SignaturePrefix
                // lets callers tell signature failures apart from network errors.
                if (!sigResponse.IsSuccessStatusCode)
                    return (false, null, $"{SignaturePrefix}Обновление лаунчера не подписано (нет launcher-release.sig) — отклонено.");
                signatureBase64 = await sigResponse.Content.ReadAsStringAsync(ct);
            }
            catch (HttpRequestException ex)
            {
                // Only HttpRequestException is handled here, and its message carries no prefix;
                // cancellation and other exceptions fall through to the outer catch.
                return (false, null, $"Не удалось проверить подпись обновления лаунчера: {ex.Message}");
            }

            // Verification comes before JSON parsing, so an unverified body is never interpreted.
            if (!ManifestSignature.Verify(jsonBytes, signatureBase64))
                return (false, null, $"{SignaturePrefix}Подпись обновления лаунчера недействительна — обновление отклонено.");

            string json = Encoding.UTF8.GetString(jsonBytes);

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Every field is optional: a missing version becomes "", a missing file name becomes
            // "DalvaRioLauncher.zip" and a missing size becomes 0. A field of the wrong JSON type
            // makes GetString or GetInt64 throw, which the outer catch reports.
            string remoteVersion = root.TryGetProperty("version", out var v) ? v.GetString() ?? "" : "";
            string fileName = root.TryGetProperty("file", out var f) ? f.GetString() ?? "DalvaRioLauncher.zip" : "DalvaRioLauncher.zip";
            long size = root.TryGetProperty("sizeBytes", out var sz) ? sz.GetInt64() : 0;
            string sha256 = root.TryGetProperty("sha256", out var sh) ? sh.GetString() ?? "" : "";
            string builtAt = root.TryGetProperty("builtAt", out var b) ? b.GetString() ?? "" : "";
            // Only a literal JSON true counts; the string "true" or the number 1 leaves mandatory
            // false.
            bool mandatory = root.TryGetProperty("mandatory", out var mandatoryEl) && mandatoryEl.ValueKind == JsonValueKind.True;

            var release = new LauncherReleaseInfo
            {
                Version = remoteVersion,
                File = fileName,
                SizeBytes = size,
                Sha256 = sha256,
                BuiltAt = builtAt,
                Mandatory = mandatory,
                DownloadUrl = $"{websiteUrl.TrimEnd('/')}/downloads/{fileName}"
            };

            // An unparseable remote version gives "no update" with a null error, while the parsed
            // release is still returned.
            if (Version.TryParse(remoteVersion, out var remote))
            {
                var normalizedRemote = NormalizeVersion(remote);
                var normalizedCurrent = NormalizeVersion(currentVersion);
                if (normalizedRemote > normalizedCurrent)
                    return (true, release, null);
            }

            // An equal or older remote version still returns the release, so the caller can show
            // its details.
            return (false, release, null);
        }
        catch (Exception ex)
        {
            // This covers timeouts, cancellation and JSON errors; the exception message becomes
            // the error text.
            return (false, null, ex.Message);
        }
    }

    public static Version NormalizeVersion(Version v)
    {
        // Version marks unspecified components as -1, and the four-argument constructor rejects
        // negatives; clamping to 0 satisfies both.
        return new Version(Math.Max(0, v.Major), Math.Max(0, v.Minor), Math.Max(0, v.Build), Math.Max(0, v.Revision));
    }

    /// <summary>
    /// Обратная совместимость: древний API прогресса в долях 0..1.
    /// </summary>
    public static Task<(bool Success, string ErrorMessage)> DownloadAndApplyUpdateAsync(
        LauncherReleaseInfo release,
        IProgress<double>? legacyProgress,
        CancellationToken ct = default)
        => DownloadAndApplyUpdateAsync(
            release,
            legacyProgress == null ? null : new Progress<LauncherUpdateProgress>(p => legacyProgress.Report(p.Percent / 100d)),
            ct);

    /// <summary>
    /// Скачивает обнову, проверяет целостность (SHA-256), распаковывает и запускает
    /// внешний апдейтер или подстраховочный батник.
    /// </summary>
    public static async Task<(bool Success, string ErrorMessage)> DownloadAndApplyUpdateAsync(
        LauncherReleaseInfo release,
        IProgress<LauncherUpdateProgress>? progress = null,
        CancellationToken ct = default)
    {
        // The folder name is fixed, so each run first wipes the previous run's files. A failed
        // delete is ignored, and CreateDirectory then simply reuses the existing folder.
        string tmpRoot = Path.Combine(Path.GetTempPath(), "DalvaRioUpdate");
        if (Directory.Exists(tmpRoot))
        {
            try { Directory.Delete(tmpRoot, true); } catch { }
        }
        Directory.CreateDirectory(tmpRoot);

        string zipPath = Path.Combine(tmpRoot, "update.zip");
        string extractedDir = Path.Combine(tmpRoot, "extracted");

        try
        {
            progress?.Report(new LauncherUpdateProgress { Percent = 0, Phase = "Connecting", StatusMessage = "Подключение к серверу обновлений..." });

            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            // ResponseHeadersRead lets the body be streamed to disk in chunks instead of buffered
            // whole in memory.
            using var response = await http.GetAsync(release.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();

            // Content-Length is preferred, with the manifest size as fallback; if both are
            // missing, total is 0 and the percentage stays 0.
            long total = response.Content.Headers.ContentLength ?? release.SizeBytes;
            await using (var source = await response.Content.ReadAsStreamAsync(ct))
            await using (var dest = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                long totalRead = 0;
                var reportTimer = Stopwatch.StartNew();
                long readSinceReport = 0;
                double speed = 0;

                int read;
                while ((read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), ct)) > 0)
                {
                    await dest.WriteAsync(buffer.AsMemory(0, read), ct);
                    totalRead += read;
                    readSinceReport += read;

                    // Progress is reported about every 250 ms, plus once when totalRead reaches
                    // total, so the final 100% is sent even if it falls within the interval.
                    if (reportTimer.ElapsedMilliseconds >= 250 || totalRead == total)
                    {
                        double sec = reportTimer.Elapsed.TotalSeconds;
                        // Speed covers only the bytes since the last report: 5,242,880 bytes in
                        // 0.25 s gives 20,971,520 B/s, shown as 20.0 МБ/с.
                        if (sec > 0) speed = readSinceReport / sec;
                        readSinceReport = 0;
                        reportTimer.Restart();

                        // Math.Min caps the percentage at 100 when more bytes arrive than were
                        // declared.
                        double pct = total > 0 ? Math.Min(100, (double)totalRead / total * 100) : 0;
                        double mbDone = totalRead / 1048576.0;
                        double mbTotal = total / 1048576.0;
                        double mbPerSec = speed / 1048576.0;
                        progress?.Report(new LauncherUpdateProgress
                        {
                            Percent = pct,
                            DownloadedBytes = totalRead,
                            TotalBytes = total,
                            BytesPerSecond = speed,
                            Phase = "Downloading",
                            StatusMessage = $"Скачивание: {pct:F0}% ({mbDone:F1} МБ / {mbTotal:F1} МБ, {mbPerSec:F1} МБ/с)"
                        });
                    }
                }
            }

            // Целостность: архив обновления обязан содержать совпадающую контрольную сумму,
            // без неё запуск обновления запрещён (защита от подмены на сервере).
            if (string.IsNullOrWhiteSpace(release.Sha256))
                return (false, "В описании обновления нет контрольной суммы — обновление отклонено.");

            progress?.Report(new LauncherUpdateProgress { Percent = 100, Phase = "Verifying", StatusMessage = "Проверка целостности обновления (SHA256)..." });
            await using (var fs = File.OpenRead(zipPath))
            {
                byte[] hashBytes = await SHA256.HashDataAsync(fs, ct);
                // ToHexString produces uppercase hex; the case-insensitive comparison also accepts
                // lowercase hashes from the manifest.
                string actualSha = Convert.ToHexString(hashBytes);
                if (!string.Equals(actualSha, release.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    // The read stream is closed first, or the open file could not be deleted.
                    await fs.DisposeAsync();
                    try { File.Delete(zipPath); } catch { }
                    return (false, "Скачанный файл обновления повреждён или подменён (контрольная сумма не совпадает). Текущая версия лаунчера сохранена — попробуйте позже.");
                }
            }

            progress?.Report(new LauncherUpdateProgress { Percent = 100, Phase = "Extracting", StatusMessage = "Распаковка файлов обновления..." });
            // Overwrite is true, so files that survived an earlier, incomplete cleanup are
            // replaced.
            ZipFile.ExtractToDirectory(zipPath, extractedDir, true);

            // MainModule gives the host executable path; the entry assembly location is only a
            // fallback when that is unavailable.
            string? currentExe = Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(currentExe))
            {
                currentExe = Assembly.GetEntryAssembly()?.Location;
            }

            if (string.IsNullOrEmpty(currentExe) || !File.Exists(currentExe))
                return (false, "Не удалось определить путь к текущему процессу лаунчера.");

            string targetDir = Path.GetDirectoryName(currentExe)!;
            string currentExeName = Path.GetFileName(currentExe)!;
            int currentPid = Environment.ProcessId;

            // The downgrade check runs only if the package holds an executable with the running
            // one's file name and both FileVersion strings parse; otherwise it is skipped.
            string newExe = Path.Combine(extractedDir, currentExeName);
            if (File.Exists(newExe))
            {
                var newVerInfo = FileVersionInfo.GetVersionInfo(newExe);
                var curVerInfo = FileVersionInfo.GetVersionInfo(currentExe);

                if (Version.TryParse(newVerInfo.FileVersion, out var newVer) &&
                    Version.TryParse(curVerInfo.FileVersion, out var curVer))
                {
                    if (NormalizeVersion(newVer) < NormalizeVersion(curVer))
                    {
                        return (false, $"Обновление отклонено: версия пакета ({newVer}) ниже установленной ({curVer}).");
                    }
                }
            }

            progress?.Report(new LauncherUpdateProgress { Percent = 100, Phase = "ReadyToRestart", StatusMessage = "Установка обновления и перезапуск лаунчера..." });

            // Внешний апдейтер живёт рядом с payload — берём его свежую версию из архива или установленной копии.
            string? helperSourceDir = null;
            // The updater shipped in the package is preferred over the copy already installed next
            // to the launcher.
            string tmpUpdaterExe = Path.Combine(extractedDir, "DalvaRioRU.Updater.exe");
            string installUpdaterExe = Path.Combine(targetDir, "DalvaRioRU.Updater.exe");
            if (File.Exists(tmpUpdaterExe)) helperSourceDir = extractedDir;
            else if (File.Exists(installUpdaterExe)) helperSourceDir = targetDir;

            if (helperSourceDir is not null)
            {
                // The helper and its companion files, matched by the "DalvaRioRU.Updater.*"
                // pattern, are copied into the temp folder, so it runs from neither the target nor
                // the source folder. Individual copy failures are ignored, and the existence check
                // below decides the outcome.
                string helperDir = Path.Combine(tmpRoot, "updater_helper");
                Directory.CreateDirectory(helperDir);
                foreach (string file in Directory.GetFiles(helperSourceDir, "DalvaRioRU.Updater.*"))
                {
                    try { File.Copy(file, Path.Combine(helperDir, Path.GetFileName(file)), true); } catch { }
                }

                string helperExe = Path.Combine(helperDir, "DalvaRioRU.Updater.exe");
                if (File.Exists(helperExe))
                {
                    var helperPsi = new ProcessStartInfo
                    {
                        FileName = helperExe,
                        Arguments = $"--pid {currentPid} --source \"{extractedDir}\" --target \"{targetDir}\" --restart \"{currentExe}\"",
                        UseShellExecute = true,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        WorkingDirectory = tmpRoot
                    };
                    Process.Start(helperPsi);
                    // Success here means only that the helper process was started.
                    return (true, null!);
                }
            }

            // The cmd script is used when no updater exists in either place or the helper
            // executable failed to copy.
            string updaterScript = Path.Combine(tmpRoot, "updater.cmd");
            // The script polls tasklist once a second until the pid disappears, waits one more
            // second, copies the extracted files over the target with xcopy, then starts the
            // launcher. chcp 65001 switches the console to UTF-8 so the Cyrillic echo text
            // displays.
            string scriptContent = $@"@echo off
chcp 65001 >nul
echo Ожидание завершения лаунчера ArcheAge Classic...
:wait_exit
tasklist /fi ""PID eq {currentPid}"" 2>nul | find ""{currentPid}"" >nul
if %ERRORLEVEL% equ 0 (
    timeout /t 1 /nobreak >nul
    goto wait_exit
)

timeout /t 1 /nobreak >nul
echo Обновление файлов лаунчера...
xcopy /s /y /i ""{extractedDir}\*"" ""{targetDir}\"" >nul

echo Запуск обновлённого лаунчера...
start """" ""{Path.Combine(targetDir, currentExeName)}""
exit
";

            // WriteAllTextAsync writes UTF-8 without a BOM, which matches the script's chcp 65001.
            await File.WriteAllTextAsync(updaterScript, scriptContent, ct);

            var psi = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c \"{updaterScript}\"",
                CreateNoWindow = true,
                UseShellExecute = false,
                WorkingDirectory = tmpRoot
            };
            // cmd /c runs the script hidden and exits when it finishes; the launcher does not wait
            // for it.
            Process.Start(psi);

            return (true, null!);
        }
        catch (Exception ex)
        {
            // Any failure before the handoff, including download, extraction or copying, ends up
            // here, and the installed launcher is left untouched.
            return (false, $"Ошибка самообновления: {ex.Message}");
        }
    }
}
