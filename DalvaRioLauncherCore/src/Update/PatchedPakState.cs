/*
 * Keeps a file's size and last-write time together with a given SHA-256 so the file can later be
 * judged unchanged without hashing it again. Capture snapshots the current metadata. Matches first
 * compares the hash case-insensitively and then compares the stored size and tick count with the
 * file on disk.
 */
using System.IO;
using System.Text.Json.Serialization;

namespace DalvaRio.Launcher.Core.Update;

public sealed class PatchedPakState
{
    [JsonPropertyName("baseSha256")] public string BaseSha256 { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("lastWriteUtcTicks")] public long LastWriteUtcTicks { get; set; }

    public bool Matches(string absolutePath, string baseSha256)
    {
        if (!string.Equals(BaseSha256, baseSha256, StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            var fi = new FileInfo(absolutePath);
            return fi.Exists && fi.Length == Size && fi.LastWriteTimeUtc.Ticks == LastWriteUtcTicks;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A file that cannot be read or accessed counts as changed instead of throwing.
            return false;
        }
    }

    public static PatchedPakState Capture(string absolutePath, string baseSha256)
    {
        var fi = new FileInfo(absolutePath);
        return new PatchedPakState
        {
            BaseSha256 = baseSha256,
            Size = fi.Length,
            LastWriteUtcTicks = fi.LastWriteTimeUtc.Ticks,
        };
    }
}
