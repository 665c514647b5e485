/*
 * Validates relative paths taken from a manifest and stores the record of the installed release.
 * ResolveUnderRoot rejects bad segments first, then confirms the combined full path still lies
 * under the root. IsProtectedUserPath blocks launcher state and user settings, including
 * ReleaseState's own file. ReleaseState loads leniently, so a missing or unreadable file yields an
 * empty state, and it saves through a temporary file that is then moved into place.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DalvaRio.Launcher.Core.Models;

namespace DalvaRio.Launcher.Core.Update;

/// <summary>Безопасная сборка пути внутри каталога клиента.</summary>
public static class PathGuard
{
    /// <summary>
    /// Windows-reserved characters are added explicitly, so paths follow the same rules on systems
    /// whose own invalid-character list is much shorter.
    /// </summary>
    private static readonly char[] InvalidNameChars = Path.GetInvalidFileNameChars()
        .Concat(new[] { '<', '>', '"', '|', '?', '*', ':' })
        .Distinct()
        .ToArray();

    /// <summary>
    /// Возвращает абсолютный путь внутри <paramref name="root"/> либо
    /// <c>null</c>, если относительный путь выводит за его пределы.
    /// </summary>
    public static string? ResolveUnderRoot(string root, string relativePath)
    {
        // Blank paths and paths over 400 characters are refused.
        if (string.IsNullOrWhiteSpace(relativePath) || relativePath.Length > 400) return null;
        var normalizedRelative = relativePath.Replace('\\', '/');
        // A colon is refused anywhere, which rules out drive letters.
        if (normalizedRelative.StartsWith('/') || normalizedRelative.Contains(':')) return null;
        var segments = normalizedRelative.Split('/');
        if (segments.Length == 0) return null;
        foreach (var segment in segments)
        {
            // Empty segments catch "a//b" and trailing slashes; "." and ".." are refused outright.
            if (segment.Length == 0 || segment == "." || segment == "..") return null;
            if (segment.Any(c => c < ' ' || InvalidNameChars.Contains(c))) return null;
            // Windows drops trailing spaces and dots, so "a." and "a" would name the same file.
            if (segment.EndsWith(' ') || segment.EndsWith('.')) return null;
            if (IsReservedDeviceName(segment)) return null;
        }

        var fullRoot = Path.GetFullPath(root);
        var fullPath = Path.GetFullPath(Path.Combine(
            fullRoot,
            normalizedRelative.Replace('/', Path.DirectorySeparatorChar)));
        // The root gets a trailing separator before the prefix test, so the root "C:\game" does
        // not accept "C:\game2\x".
        var normalizedRoot = fullRoot.EndsWith(Path.DirectorySeparatorChar)
            ? fullRoot
            : fullRoot + Path.DirectorySeparatorChar;
        return fullPath.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase)
            ? fullPath
            : null;
    }

    /// <summary>
    /// Пути, которые патч не имеет права перезаписывать: пользовательские и локальные данные.
    /// </summary>
    public static bool IsProtectedUserPath(string relativePath)
    {
        var normalized = relativePath.Replace('\\', '/').TrimStart('/');
        var name = Path.GetFileName(normalized);
        // The ".launcher-" prefix matters only at the start of the path, while the listed file
        // names are protected in any directory.
        return normalized.StartsWith(".launcher-", StringComparison.OrdinalIgnoreCase)
            || name.Equals("settings.aelcf", StringComparison.OrdinalIgnoreCase)
            || name.Equals("launcher.settings.json", StringComparison.OrdinalIgnoreCase)
            || name.Equals("customticket.xml", StringComparison.OrdinalIgnoreCase)
            || name.Equals(ReleaseState.FileName, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsReservedDeviceName(string segment)
    {
        // Only the part before the first dot counts, so "con.txt" and "NUL.tar.gz" are both
        // reserved.
        var firstLabel = segment.Split('.')[0];
        if (firstLabel.Equals("CON", StringComparison.OrdinalIgnoreCase) ||
            firstLabel.Equals("PRN", StringComparison.OrdinalIgnoreCase) ||
            firstLabel.Equals("AUX", StringComparison.OrdinalIgnoreCase) ||
            firstLabel.Equals("NUL", StringComparison.OrdinalIgnoreCase)) return true;
        // Matches names such as "COM1" or "lpt9": four characters, ending in a digit.
        return firstLabel.Length == 4 &&
            (firstLabel.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ||
                firstLabel.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) &&
            char.IsDigit(firstLabel[3]);
    }
}

/// <summary>
/// Состояние установленного патча на диске.
/// </summary>
public sealed class ReleaseState
{
    public const string FileName = "release.json";

    public string Release { get; set; } = "";
    public string Era { get; set; } = "";
    public string ClientRevision { get; set; } = "";
    /// <summary>Отображаемое название сборки.</summary>
    public string? DisplayVersion { get; set; }
    public DateTimeOffset InstalledAt { get; set; }
    /// <summary>
    /// Populate fills the dictionary built by the initializer instead of replacing it, so the
    /// case-insensitive comparer survives loading.
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, string> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, string> PakEntries { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, PatchedPakState> PatchedPaks { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public static ReleaseState Load(string clientRoot)
    {
        var path = Path.Combine(clientRoot, FileName);
        if (!File.Exists(path)) return new ReleaseState();
        // A null result or an I/O, JSON or access error yields an empty state, so a damaged file
        // looks like no installation; other exceptions propagate.
        try { return JsonSerializer.Deserialize(File.ReadAllText(path), LauncherJsonContext.Default.ReleaseState) ?? new ReleaseState(); }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return new ReleaseState(); }
    }

    /// <summary>Атомарная запись: временный файл заменяется целевым одной операцией.</summary>
    public void Save(string clientRoot)
    {
        var path = Path.Combine(clientRoot, FileName);
        var temp = path + ".tmp";
        var json = JsonSerializer.Serialize(this, LauncherJsonContext.Default.ReleaseState);
        // Writing to the temporary file first means the target is replaced by a single move.
        File.WriteAllText(temp, json);
        File.Move(temp, path, overwrite: true);
    }
}
