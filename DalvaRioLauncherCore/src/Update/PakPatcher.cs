/*
 * Replaces entries inside a .pak archive in place through AAPak, guarded by an on-disk journal of
 * the original bytes. Apply first rolls back any leftover journal, then journals the file table,
 * the current ranges of the entries being replaced and the archive's free areas. Next it writes
 * each entry, saves the header, reopens the archive and compares each entry's hash with the
 * expected one. Any exception during that sequence calls Rollback. Rollback writes the saved
 * ranges back, truncates the file to its original length and restores its timestamp. A journal
 * counts only once it is marked Completed. The whole journal directory is deleted on cleanup, so
 * it must not hold anything else.
 */
using AAPacker;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace DalvaRio.Launcher.Core.Update;

/// <summary>
/// Прямая замена файлов внутри .pak без распаковки архива.
/// </summary>
public static class PakPatcher
{
    /// <summary>
    /// Entry is the name inside the archive, SourceFile is the prepared file on disk, and Sha256 is
    /// the hex hash that entry must have after writing.
    /// </summary>
    public sealed record Item(string Entry, string SourceFile, string Sha256);

    public const string JournalFileName = "pak-journal.json";

    /// <summary>
    /// SHA-256 записей архива, как их прочитает клиент.
    /// <c>null</c> — записи нет.
    /// </summary>
    public static Dictionary<string, string?> ReadEntryHashes(string pakPath, IEnumerable<string> entries)
    {
        // Keys ignore case, so repeated names in entries collapse into one result.
        var result = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        // Opened read-only and closed in the finally block even if hashing throws.
        var pak = OpenOrThrow(pakPath, readOnly: true);
        AAPakFileInfo info = default!;
        try
        {
            foreach (var entry in entries)
            {
                if (!pak.GetFileByName(entry, ref info))
                {
                    result[entry] = null;
                    continue;
                }
                using var stream = pak.ExportFileAsStream(info);
                // Hashes are lowercase hex; Apply compares them ignoring case.
                result[entry] = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            }
        }
        finally { pak.ClosePak(); }
        return result;
    }

    /// <summary>
    /// Заменяет записи архива, не распаковывая остальные. Перед записью — журнал исходных
    /// байт изменяемых диапазонов. Любая ошибка записи возвращает архив к исходному состоянию
    /// восстановлением из журнала.
    /// </summary>
    /// <param name="items">Записи архива и подготовленные файлы с их байтами.</param>
    /// <param name="deleteJournalOnSuccess">Удалить журнал сразу после успешной записи.
    /// Лаунчер снимает его только после проверки всей сборки, чтобы архив и прочие файлы
    /// можно было откатить вместе.</param>
    public static void Apply(string pakPath, IReadOnlyList<Item> items, string journalDir, Action<string>? log = null, bool deleteJournalOnSuccess = true)
    {
        ArgumentNullException.ThrowIfNull(items);
        // An empty list returns before recovery, so it leaves any old journal in place.
        if (items.Count == 0) return;

        // Any older journal must be applied first; otherwise WriteJournal would overwrite it and
        // the original bytes from an interrupted run would be lost.
        RecoverIfNeeded(journalDir, log);
        // A hard link only produces a warning; the write still goes ahead.
        if (GetHardLinkCount(pakPath) > 1)
            log?.Invoke("[АРХИВ] Внимание: " + Path.GetFileName(pakPath) + " — жёсткая ссылка, изменения появятся во всех связанных копиях.");
        // The journal is complete before the archive is opened for writing, so a crash during the
        // writes leaves something for RecoverIfNeeded to restore.
        WriteJournal(pakPath, items, journalDir);
        try
        {
            var pak = OpenOrThrow(pakPath, readOnly: false);
            try
            {
                AAPakFileInfo info = default!;
                foreach (var item in items)
                {
                    using var source = File.OpenRead(item.SourceFile);
                    var now = DateTime.Now;
                    // An existing entry is replaced; a missing one is added. Both use the current
                    // local time.
                    bool ok = pak.GetFileByName(item.Entry, ref info)
                        ? pak.ReplaceFile(ref info, source, now)
                        : pak.AddFileFromStream(item.Entry, source, now, now, false, out _);
                    // The library reports failure as false plus LastError, which is turned into an
                    // exception so the catch below rolls back.
                    if (!ok) throw new IOException($"Не удалось записать '{item.Entry}' в архив: {pak.LastError}");
                }
                // The file table is saved once, after all entries are written; if saving fails,
                // the archive is rolled back as well.
                if (!pak.SaveHeader()) throw new IOException($"Не удалось сохранить таблицу файлов архива: {pak.LastError}");
            }
            finally { pak.ClosePak(); }

            // Второе чтение независимым объектом — проверяет то, что клиент прочитает с диска.
            var after = ReadEntryHashes(pakPath, items.Select(i => i.Entry));
            // An entry absent after writing gives null, which never matches, so it also fails
            // verification.
            foreach (var item in items)
            {
                if (!string.Equals(after[item.Entry], item.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"Файл '{item.Entry}' в архиве не прошёл проверку после записи.");
            }
            // When deletion is deferred, the journal stays until DiscardJournal is called; until
            // then, a Rollback, a RecoverIfNeeded or the next Apply restores the archive.
            if (deleteJournalOnSuccess) DeleteJournal(journalDir);
        }
        catch
        {
            // Every failure, including a hash mismatch, restores the archive before the exception
            // is rethrown; an exception thrown by Rollback itself would replace the original one.
            Rollback(journalDir, log);
            throw;
        }
    }

    /// <summary>
    /// Serialized as JSON; while Completed is false the range list may be partial and the archive
    /// has not yet been changed.
    /// </summary>
    private sealed class Journal
    {
        public string PakPath { get; set; } = "";
        public long OriginalLength { get; set; }
        public long OriginalLastWriteUtcTicks { get; set; }
        public List<JournalRange> Ranges { get; set; } = new();
        public bool Completed { get; set; }
    }

    /// <summary>
    /// File is the name of the saved byte block, relative to the journal directory.
    /// </summary>
    private sealed class JournalRange
    {
        public long Offset { get; set; }
        public long Length { get; set; }
        public string File { get; set; } = "";
    }

    public static void Rollback(string journalDir, Action<string>? log = null)
    {
        var path = Path.Combine(journalDir, JournalFileName);
        if (!File.Exists(path)) return;
        var journal = JsonSerializer.Deserialize<Journal>(File.ReadAllText(path))
            ?? throw new InvalidDataException("Журнал изменений архива повреждён.");
        if (!journal.Completed)
        {
            // Журнал не был завершён — архив не менялся, восстанавливать нечего.
            DeleteJournal(journalDir);
            return;
        }

        // Opened with no sharing, so the restore fails if another process holds the archive open.
        using (var stream = new FileStream(journal.PakPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            foreach (var r in journal.Ranges)
            {
                var bytes = File.ReadAllBytes(Path.Combine(journalDir, r.File));
                // Each saved block must be exactly its recorded length before any of it is written
                // back.
                if (bytes.Length != r.Length) throw new InvalidDataException("Журнал изменений архива повреждён (размер блока).");
                stream.Position = r.Offset;
                stream.Write(bytes);
            }
            // Truncation drops anything written past the original end; for example, a 1000-byte
            // archive grown to 1200 is cut back to 1000.
            stream.SetLength(journal.OriginalLength);
            stream.Flush(flushToDisk: true);
        }
        // Restoring the timestamp is best effort.
        try { File.SetLastWriteTimeUtc(journal.PakPath, new DateTime(journal.OriginalLastWriteUtcTicks, DateTimeKind.Utc)); }
        catch { /* время изменения не влияет на содержимое */ }
        log?.Invoke("[АРХИВ] " + Path.GetFileName(journal.PakPath) + " восстановлен в исходное состояние.");
        DeleteJournal(journalDir);
    }

    /// <summary>Журнал остаётся только при падении. При следующем старте архив возвращается
    /// в исходное состояние.</summary>
    public static void RecoverIfNeeded(string journalDir, Action<string>? log = null)
    {
        // Only the presence of the journal file is checked; Rollback decides whether anything
        // needs restoring.
        if (!File.Exists(Path.Combine(journalDir, JournalFileName))) return;
        log?.Invoke("[АРХИВ] Найдено незавершённое изменение архива — восстанавливаю исходное состояние.");
        Rollback(journalDir, log);
    }

    /// <summary>Сохраняет исходные байты таблицы файлов и изменяемых диапазонов, затем
    /// атомарно помечает журнал завершённым.</summary>
    private static void WriteJournal(string pakPath, IReadOnlyList<Item> items, string journalDir)
    {
        Directory.CreateDirectory(journalDir);
        var info = new FileInfo(pakPath);
        var journal = new Journal
        {
            PakPath = Path.GetFullPath(pakPath),
            OriginalLength = info.Length,
            OriginalLastWriteUtcTicks = info.LastWriteTimeUtc.Ticks,
        };
        var ranges = new List<(long Offset, long Length)>();

        var pak = OpenOrThrow(pakPath, readOnly: true);
        try
        {
            // Everything from the file table's offset to the end of the file is saved as one
            // range, which must lie within the current length.
            var tableOffset = pak.Header.FirstFileInfoOffset;
            if (tableOffset <= 0 || tableOffset > info.Length)
                throw new InvalidDataException("Не удалось определить таблицу файлов архива.");
            ranges.Add((tableOffset, info.Length - tableOffset));
            AAPakFileInfo entry = default!;
            foreach (var item in items)
            {
                // Entries not yet in the archive have no old bytes to save.
                if (!pak.GetFileByName(item.Entry, ref entry)) continue;
                // A range covers the data plus its padding; negative padding counts as zero.
                long length = entry.Size + Math.Max(0, entry.PaddingSize);
                // Only non-empty ranges that end before the file table are kept, since the table
                // range already covers the rest.
                if (entry.Offset >= 0 && entry.Offset + length <= tableOffset && length > 0)
                    ranges.Add((entry.Offset, length));
            }
            // Свободные участки внутри архива тоже попадают в журнал: при неуспешной записи
            // архив возвращается побайтно.
            foreach (var free in pak.ExtraFiles ?? new List<AAPakFileInfo>())
            {
                long length = free.Size + Math.Max(0, free.PaddingSize);
                if (free.Offset < 0 || length <= 0 || free.Offset + length > tableOffset) continue;
                // A free area that overlaps a recorded range, tested as a.start < b.end and
                // b.start < a.end, is skipped so no bytes are saved twice.
                if (!ranges.Any(r => r.Offset < free.Offset + length && free.Offset < r.Offset + r.Length))
                    ranges.Add((free.Offset, length));
            }
        }
        finally { pak.ClosePak(); }

        using (var stream = new FileStream(pakPath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            int i = 0;
            foreach (var (offset, length) in ranges)
            {
                // Names run range000.bin, range001.bin and so on; past 999 they simply gain a
                // digit and stay unique.
                var name = $"range{i++:D3}.bin";
                var data = new byte[length];
                stream.Position = offset;
                // ReadExactly throws if a range runs past the end of the file, which aborts before
                // the archive is touched.
                stream.ReadExactly(data);
                File.WriteAllBytes(Path.Combine(journalDir, name), data);
                journal.Ranges.Add(new JournalRange { Offset = offset, Length = length, File = name });
            }
        }

        var path = Path.Combine(journalDir, JournalFileName);
        // The first write has Completed false, so a crash before the swap leaves a journal that
        // Rollback just deletes.
        File.WriteAllText(path, JsonSerializer.Serialize(journal));
        journal.Completed = true;
        var temp = path + ".tmp";
        // The completed copy goes to a temporary file and is moved over the journal, so a reader
        // sees either the old version or the full new one.
        File.WriteAllText(temp, JsonSerializer.Serialize(journal));
        // Атомарная замена журнала завершённой версией.
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Lets the caller drop a journal kept by deleteJournalOnSuccess false once the whole release
    /// has been verified.
    /// </summary>
    public static void DiscardJournal(string journalDir) => DeleteJournal(journalDir);

    private static void DeleteJournal(string journalDir)
    {
        // If the directory cannot be removed, the journal file alone is deleted so recovery does
        // not fire; all errors are swallowed.
        try { if (Directory.Exists(journalDir)) Directory.Delete(journalDir, recursive: true); }
        catch { try { File.Delete(Path.Combine(journalDir, JournalFileName)); } catch { } }
    }

    private static AAPak OpenOrThrow(string pakPath, bool readOnly)
    {
        var pak = new AAPak();
        if (!pak.OpenPak(pakPath, readOnly))
        {
            // The error is read before ClosePak, so the reported reason is the one from the failed
            // open.
            var reason = pak.LastError;
            // Если архив открылся частично, вызов ClosePak закрывает остаток.
            try { pak.ClosePak(); } catch { }
            throw new IOException("Не удалось открыть архив " + Path.GetFileName(pakPath) + (string.IsNullOrEmpty(reason) ? "" : ": " + reason));
        }
        return pak;
    }

    /// <summary>Число имён файла. Больше единицы — жёсткая ссылка.</summary>
    public static int GetHardLinkCount(string path)
    {
        // Outside Windows, and on any error, the count is 1, so the hard-link warning never
        // appears there.
        if (!OperatingSystem.IsWindows()) return 1;
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return GetFileInformationByHandle(stream.SafeFileHandle.DangerousGetHandle(), out var info) ? (int)info.NumberOfLinks : 1;
        }
        catch { return 1; }
    }

    /// <summary>
    /// Field order and types follow the Win32 BY_HANDLE_FILE_INFORMATION layout, which the native
    /// call fills by position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ByHandleFileInformation
    {
        public uint FileAttributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
        public uint VolumeSerialNumber;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint NumberOfLinks;
        public uint FileIndexHigh;
        public uint FileIndexLow;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(IntPtr handle, out ByHandleFileInformation info);
}
