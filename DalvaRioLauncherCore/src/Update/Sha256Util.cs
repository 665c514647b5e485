/*
 * Computes lower-case hex SHA-256 digests of files by streaming them in 4 MiB chunks, with
 * optional cumulative byte progress and cancellation, and checks whether a string has the shape of
 * such a digest.
 */
using System.Security.Cryptography;

namespace DalvaRio.Launcher.Core.Update;

public static class Sha256Util
{
    /// <summary>Streams a file through SHA-256, returning the lower-case hex digest.</summary>
    public static Task<string> HashFileAsync(string path, CancellationToken cancellationToken = default)
        => HashFileAsync(path, byteProgress: null, cancellationToken);

    /// <param name="byteProgress">Reports the cumulative byte count read after each chunk.
    /// Does not report the total file size.</param>
    public static async Task<string> HashFileAsync(string path, IProgress<long>? byteProgress = null, CancellationToken cancellationToken = default)
    {
        // FileShare.ReadWrite lets the file be hashed while another handle has it open for
        // writing; 1 << 22 is 4,194,304 bytes.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 22, useAsync: true);
        using var incremental = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1 << 22];
        long totalBytesRead = 0;
        int read;
        while ((read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)) > 0)
        {
            incremental.AppendData(buffer.AsSpan(0, read));
            totalBytesRead += read;
            byteProgress?.Report(totalBytesRead);
        }
        var digest = incremental.GetHashAndReset();
        // Convert.ToHexString produces upper-case hex, so it is lowered to give the promised
        // lower-case digest.
        return Convert.ToHexString(digest).ToLowerInvariant();
    }

    /// <summary>
    /// Accepts either case, since 64 hex digits encode the 32 digest bytes.
    /// </summary>
    public static bool IsHexSha256(string? value)
        => value != null && value.Length == 64 && value.All(char.IsAsciiHexDigit);
}
