/*
 * Checks an installed client against a launcher manifest and repairs what differs.
 * CheckClientAsync walks every manifest file under the client root. It sorts each file into valid,
 * missing or corrupted, comparing sizes in quick mode and SHA-256 hashes plus patched pak entries
 * in full mode. It also accepts paks that protocol patches rewrote, using the patch-time state
 * recorded in ReleaseState. RepairAsync takes the resulting report, downloads plain files into a
 * temporary folder, verifies them and swaps them in with a backup, then re-applies entry patches
 * per pak and refreshes the recorded pak state so a later full check accepts the rewritten pak.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using DalvaRio.Launcher.Core.Models;
using DalvaRio.Launcher.Core.Update;

namespace DalvaRio.Launcher.Core.Services;

public static class IntegrityCheckService
{
    /// <summary>
    /// Progress is reported before each file with the count already finished, and once more as
    /// (total, total) at the end; cancellation is checked once per file and passed into hashing.
    /// </summary>
    public static async Task<IntegrityCheckReport> CheckClientAsync(string clientRoot, LauncherManifest manifest, IntegrityCheckMode mode, IProgress<(int done, int total, string currentFile)>? progress = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // TotalFiles is the manifest count, but skipped paths land in no counter and bad pak
        // entries add to CorruptedFiles, so the counters need not sum to TotalFiles.
        var report = new IntegrityCheckReport { Mode = mode, TotalFiles = manifest.Files.Count };
        var root = Path.GetFullPath(clientRoot);
        var done = 0;

        // Loaded once and only read here; its patched-pak records decide whether a pak whose bytes
        // differ from the manifest is still accepted.
        var installed = ReleaseState.Load(root);

        foreach (var file in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report((done, manifest.Files.Count, file.Path));
            var absolute = PathGuard.ResolveUnderRoot(root, file.Path);
            // Paths that escape the root or point at protected user data are skipped silently:
            // they advance the progress count but produce no report item.
            if (absolute is null || PathGuard.IsProtectedUserPath(file.Path))
            {
                done++;
                continue;
            }

            var item = new FileCheckItem { RelativePath = file.Path, ExpectedSize = file.Size, ExpectedSha256 = file.Sha256 };
            if (!File.Exists(absolute))
            {
                item.Exists = false;
                item.Matches = false;
                item.StatusMessage = "Отсутствует";
                report.MissingFiles++;
                report.Problems.Add(item);
                done++;
                continue;
            }

            item.Exists = true;
            var info = new FileInfo(absolute);
            item.ActualSize = info.Length;
            // A pak rewritten by a protocol patch differs from the original file; its state
            // was recorded at patch time, so a matching recorded state counts as intact.
            if (installed.PatchedPaks.TryGetValue(file.Path, out var patched) && patched.Matches(absolute, file.Sha256))
            {
                // Full mode still inspects the entries inside an accepted patched pak, so such a
                // pak can count as valid while its damaged entries are reported separately.
                if (mode == IntegrityCheckMode.Full)
                    CheckPakEntries(report, manifest, file.Path, absolute);
                item.Matches = true;
                item.StatusMessage = "Целостен (изменён патчем)";
                report.ValidFiles++;
                done++;
                continue;
            }
            // Quick mode only compares sizes; full mode also compares SHA-256 hashes.
            if (info.Length != file.Size)
            {
                // A size mismatch is final in both modes, so no hash is computed for such files.
                item.Matches = false;
                item.StatusMessage = $"Размер не совпадает ({info.Length} != {file.Size})";
                report.CorruptedFiles++;
                report.Problems.Add(item);
                done++;
                continue;
            }

            if (mode == IntegrityCheckMode.Full)
            {
                // The inner progress keeps the outer done count and only changes the label; files
                // over 100 MiB show megabytes read, e.g. 50 MiB into a 250 MiB file gives "(50.0 /
                // 250.0 МБ)".
                var fileProgress = new Progress<long>(bytesRead =>
                {
                    // Report progress within the file (for large files)
                    var currentMb = bytesRead / (1024.0 * 1024.0);
                    var totalMb = file.Size / (1024.0 * 1024.0);
                    var fileStatus = file.Size > 100 * 1024 * 1024 
                        ? $"{file.Path} ({currentMb:F1} / {totalMb:F1} МБ)" 
                        : file.Path;
                    progress?.Report((done, manifest.Files.Count, fileStatus));
                });
                var hash = await Sha256Util.HashFileAsync(absolute, fileProgress, ct);
                item.ActualSha256 = hash;
                // Hex hashes are compared case-insensitively, so upper- or lower-case digests in
                // the manifest both match.
                if (!string.Equals(hash, file.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    item.Matches = false;
                    item.StatusMessage = "Контрольная сумма SHA-256 не совпадает";
                    report.CorruptedFiles++;
                    report.Problems.Add(item);
                    done++;
                    continue;
                }
            }

            // Reached in quick mode once the size matches, or in full mode once the hash matches;
            // only full mode then inspects patched entries inside the pak.
            if (mode == IntegrityCheckMode.Full)
                CheckPakEntries(report, manifest, file.Path, absolute);
            item.Matches = true;
            item.StatusMessage = "Целостен";
            report.ValidFiles++;
            done++;
        }
        progress?.Report((manifest.Files.Count, manifest.Files.Count, "Проверка завершена"));
        return report;
    }

    /// <summary>
    /// Compares each manifest pak patch aimed at this pak, matched case-insensitively, with the
    /// entry hash read from the pak file. A null hash is reported as a missing entry and a
    /// differing hash as a mismatched one. Each bad entry becomes its own problem item with PakPath
    /// and PakEntry set, which RepairAsync uses to send it to pak patching instead of a whole-file
    /// download.
    /// </summary>
    private static void CheckPakEntries(IntegrityCheckReport report, LauncherManifest manifest, string pakPath, string pakAbsolute)
    {
        // A null PakPatches list is treated as empty.
        var patchesForPak = (manifest.PakPatches ?? new()).Where(p => string.Equals(p.Pak, pakPath, StringComparison.OrdinalIgnoreCase)).ToList();
        if (patchesForPak.Count == 0) return;
        var hashes = PakPatcher.ReadEntryHashes(pakAbsolute, patchesForPak.Select(p => p.Path));
        foreach (var patch in patchesForPak)
        {
            var actual = hashes[patch.Path];
            if (string.Equals(actual, patch.Sha256, StringComparison.OrdinalIgnoreCase)) continue;
            report.CorruptedFiles++;
            report.Problems.Add(new FileCheckItem
            {
                RelativePath = patch.Key,
                ExpectedSize = patch.Size,
                ExpectedSha256 = patch.Sha256,
                ActualSha256 = actual ?? "",
                Exists = actual is not null,
                Matches = false,
                StatusMessage = actual is null ? "Файл внутри архива отсутствует" : "Файл внутри архива не совпадает",
                PakPath = patch.Pak,
                PakEntry = patch.Path
            });
        }
    }

    /// <summary>
    /// The manifest is optional for plain files, where it only supplies download URLs, but pak
    /// entry problems need it to find their patch data. Any exception, cancellation included, is
    /// returned as a failed result listing the files replaced so far instead of being thrown.
    /// </summary>
    public static async Task<UpdateResult> RepairAsync(string clientRoot, IntegrityCheckReport report, IUpdateSource source, IProgress<UpdateProgress>? progress = null, CancellationToken ct = default, LauncherManifest? manifest = null)
    {
        // Nothing to do when the report is healthy or lists no problems.
        if (report.IsHealthy || report.Problems.Count == 0) return new UpdateResult { Success = true };
        var root = Path.GetFullPath(clientRoot);
        var tmp = Path.Combine(root, ".launcher-tmp");
        // Страховочная копия каждого заменяемого файла — на случай, если пользователь
        // решит вернуть старую версию вручную.
        var backupDir = Path.Combine(root, ".launcher-backup", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss"));
        // Both folders sit under the client root; the backup subfolder is named per run by UTC
        // time to the second, so earlier backups are kept.
        Directory.CreateDirectory(tmp);
        Directory.CreateDirectory(backupDir);
        // Progress totals are expected bytes across all problems, with pak entries counted by
        // their patch size; done reaches total only when every problem is repaired.
        var total = report.Problems.Sum(p => p.ExpectedSize);
        long done = 0;
        var count = 0;
        var replaced = new List<string>();
        try
        {
            foreach (var problem in report.Problems.Where(p => p.PakEntry is null))
            {
                ct.ThrowIfCancellationRequested();
                // Unresolvable paths are skipped here without error.
                var target = PathGuard.ResolveUnderRoot(root, problem.RelativePath); if (target is null) continue;
                var manifestFile = manifest?.Files.FirstOrDefault(f => string.Equals(f.Path, problem.RelativePath, StringComparison.OrdinalIgnoreCase));
                // When the manifest is absent or gives no URL for the file, the relative path is
                // passed to the source as the URL.
                var expectedFile = new ManifestFile
                {
                    Path = problem.RelativePath,
                    Size = problem.ExpectedSize,
                    Sha256 = problem.ExpectedSha256,
                    Url = !string.IsNullOrWhiteSpace(manifestFile?.Url) ? manifestFile.Url! : problem.RelativePath
                };
                // Each download goes to a unique .part file in the temporary folder, so a failed
                // or partial download never touches the target.
                var partial = Path.Combine(tmp, $"{Guid.NewGuid():N}.part");
                progress?.Report(new(UpdateStage.Downloading, problem.RelativePath, done, total, count, report.Problems.Count));
                await source.DownloadFileAsync(expectedFile, partial, null, ct);
                progress?.Report(new(UpdateStage.Verifying, problem.RelativePath, done, total, count, report.Problems.Count));
                var hash = await Sha256Util.HashFileAsync(partial, ct);
                // A hash mismatch throws, ending the whole repair through the outer catch.
                if (!string.Equals(hash, problem.ExpectedSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException($"Файл {problem.RelativePath} повреждён при загрузке.");
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                if (File.Exists(target))
                {
                    // Сохраняем текущую версию перед заменой — для ручного отката.
                    var backup = Path.Combine(backupDir, problem.RelativePath.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                    // File.Replace puts the verified download over the target and keeps the old
                    // file at a backup path mirroring its relative path; without an existing
                    // target the download is simply moved in.
                    File.Replace(partial, target, backup, ignoreMetadataErrors: true);
                }
                else File.Move(partial, target);
                replaced.Add(target);
                done += problem.ExpectedSize; count++;
                progress?.Report(new(UpdateStage.Replacing, problem.RelativePath, done, total, count, report.Problems.Count));
            }
            // Patched pak entries are repaired by applying the protocol patch to the pak again.
            foreach (var group in report.Problems.Where(p => p.PakEntry is not null).GroupBy(p => p.PakPath!, StringComparer.OrdinalIgnoreCase))
            {
                // Unlike a plain file, an unresolvable pak path aborts the repair.
                var pakTarget = PathGuard.ResolveUnderRoot(root, group.Key)
                    ?? throw new InvalidDataException($"Недопустимый путь архива '{group.Key}'.");
                var items = new List<PakPatcher.Item>();
                foreach (var problem in group)
                {
                    ct.ThrowIfCancellationRequested();
                    // Problems are matched to manifest patches by Key, which CheckPakEntries
                    // stored as RelativePath.
                    var patch = manifest?.PakPatches.FirstOrDefault(p => string.Equals(p.Key, problem.RelativePath, StringComparison.OrdinalIgnoreCase))
                        ?? throw new InvalidDataException($"Нет данных для восстановления '{problem.RelativePath}'.");
                    var partial = Path.Combine(tmp, $"{Guid.NewGuid():N}.part");
                    progress?.Report(new(UpdateStage.Downloading, problem.RelativePath, done, total, count, report.Problems.Count));
                    await source.DownloadFileAsync(patch.ToDownload(), partial, null, ct);
                    var hash = await Sha256Util.HashFileAsync(partial, ct);
                    if (!string.Equals(hash, patch.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException($"Файл {problem.RelativePath} повреждён при загрузке.");
                    // All verified downloads for one pak are collected first and applied together
                    // in a single Apply call.
                    items.Add(new PakPatcher.Item(patch.Path, partial, patch.Sha256));
                    done += patch.Size; count++;
                }
                // The game holds its assets pak open while running, so a running client
                // must not be patched.
                if (UpdateService.IsClientRunning(root))
                    throw new IOException("Игра запущена из этой папки. Закройте клиент ArcheAge, и лаунчер продолжит обновление.");
                // The pak's journal folder comes from UpdateService; the remaining arguments are
                // interpreted by PakPatcher.
                PakPatcher.Apply(pakTarget, items, UpdateService.GetPakJournalDir(root, pakTarget), null, true);
                // Keep the recorded pak state current so the full check doesn't take the
                // pak we just rewrote for corruption and re-download it in a loop.
                var installed = ReleaseState.Load(root);
                // A record is written only when the manifest lists the pak's hash and a release is
                // recorded; otherwise the pak is still listed as replaced but no state is saved.
                var pakSha256 = manifest?.Files.FirstOrDefault(f => string.Equals(f.Path, group.Key, StringComparison.OrdinalIgnoreCase))?.Sha256;
                if (!string.IsNullOrEmpty(pakSha256) && !string.IsNullOrEmpty(installed.Release))
                {
                    installed.PatchedPaks[group.Key] = PatchedPakState.Capture(pakTarget, pakSha256);
                    foreach (var item in items)
                        installed.PakEntries[$"{group.Key}!{item.Entry}"] = item.Sha256;
                    installed.Save(root);
                }
                replaced.Add(pakTarget);
                progress?.Report(new(UpdateStage.Replacing, group.Key, done, total, count, report.Problems.Count));
            }
            // The temporary folder is removed only on the success path, and failures while
            // deleting it are ignored.
            try { Directory.Delete(tmp, recursive: true); } catch { }
            progress?.Report(new(UpdateStage.Completed, null, done, total, count, report.Problems.Count));
            return new UpdateResult { Success = true, ReplacedFiles = replaced };
        }
        catch (Exception ex) { return new UpdateResult { Success = false, Error = ex.Message, ReplacedFiles = replaced }; }
    }
}
