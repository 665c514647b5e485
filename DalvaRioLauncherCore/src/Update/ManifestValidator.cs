/*
 * Checks a deserialized server manifest before anything is installed and gathers every failure
 * into one ManifestVerification instead of stopping at the first. Only a null manifest returns
 * early. Header fields are checked first: schema, product, channel, release version, display name,
 * era, client revision and launcher version. Then each file entry is checked for a contained path,
 * a duplicate, its size, hash and URL. Pak patch entries come last and must point at an archive
 * listed among the files. Path safety for plain files comes from PathGuard, while IsSafePakEntry
 * and IsAllowedUrl cover paths inside archives and download addresses.
 */
using DalvaRio.Launcher.Core.Models;

namespace DalvaRio.Launcher.Core.Update;

/// <summary>Проверка подписанного манифеста сборки до его применения.</summary>
public static class ManifestValidator
{
    /// <summary>Размер распакованного файла внутри .pak. Поле размера из таблицы
    /// AAPak читается с диска и поэтому не является доверенным.</summary>
    public const long MaxPakEntrySize = 256L * 1024 * 1024;
    /// <summary>Проверяет содержимое манифеста перед установкой.</summary>
    /// <param name="manifest">Десериализованный манифест сервера.</param>
    /// <returns>Результат проверки с причиной отказа.</returns>
    public static ManifestVerification Validate(LauncherManifest? manifest, string expectedChannel = LauncherProduct.Channel, Version? currentLauncherVersion = null)
    {
        var verification = new ManifestVerification();
        if (manifest is null)
        {
            verification.Fail("Манифест пуст или повреждён."); return verification;
        }
        // Only schema 1 is accepted; a failure here is recorded and the remaining checks still
        // run.
        if (manifest.Schema != 1) verification.Fail($"Неподдерживаемая версия манифеста: {manifest.Schema}.");
        // The product name is compared case-sensitively, while the channel below is compared
        // ignoring case.
        if (!string.Equals(manifest.Product, LauncherProduct.Name, StringComparison.Ordinal)) verification.Fail("Манифест принадлежит другому продукту: '" + manifest.Product + "'.");
        if (!string.Equals(manifest.Channel, expectedChannel, StringComparison.OrdinalIgnoreCase)) {
            verification.Fail($"Канал обновлений '{manifest.Channel}' не совпадает с ожидаемым '{expectedChannel}'.");
        }
        if (!Version.TryParse(manifest.Release, out _)) verification.Fail("Некорректная версия релиза: '" + manifest.Release + "'.");
        // Display name is optional: null passes, but a present value must be at most 64 characters
        // with no control characters.
        var display = manifest.DisplayVersion;
        if (display is not null && (display.Length > 64 || display.Any(char.IsControl)))
        {
            verification.Fail("Некорректное отображаемое название патча (displayVersion).");
        }
        if (string.IsNullOrWhiteSpace(manifest.Era)) verification.Fail("В манифесте не указана эпоха.");
        if (string.IsNullOrWhiteSpace(manifest.ClientRevision)) verification.Fail("В манифесте не указана ревизия клиента.");

        // A missing or unparsable minimum fails the same way as one below the supported floor. The
        // running launcher is compared only after that passes and only when a version was
        // supplied; for example, required 2.1 with current 2.0 fails and reports both versions.
        if (!Version.TryParse(manifest.MinLauncherVersion, out var required) || required < LauncherProduct.MinimumSupportedLauncher) {
            verification.Fail("Манифест требует неподдерживаемую версию лаунчера.");
        }
        else if (currentLauncherVersion is not null && required > currentLauncherVersion)
        {
            verification.Fail($"Для этого обновления требуется лаунчер {required} или новее. Установлена версия {currentLauncherVersion}.");
        }

        // Paths are compared after turning backslashes into slashes and ignoring case, so
        // "Bin\a.dll" and "bin/A.dll" count as the same file.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // This directory only serves as an absolute root for the containment test; it is combined
        // with each path but never created or read here.
        var probe = Path.Combine(Path.GetTempPath(), "archeage-classic-manifest-probe");
        foreach (var file in manifest.Files)
        {
            if (file is null) { verification.Fail("Манифест содержит пустую запись файла."); continue; }
            var p = file.Path.Replace('\\', '/');
            // An invalid or protected path skips the rest of that entry's checks, so it never
            // reaches the duplicate set.
            if (PathGuard.ResolveUnderRoot(probe, p) is null) { verification.Fail("Недопустимый путь в манифесте: '" + file.Path + "'."); continue; }
            if (PathGuard.IsProtectedUserPath(p)) { verification.Fail("Манифест пытается перезаписать пользовательский файл: '" + file.Path + "'."); continue; }
            if (!paths.Add(p)) verification.Fail("Путь указан в манифесте дважды: '" + file.Path + "'.");
            // Zero-byte plain files are allowed, unlike entries inside archives, which must be at
            // least one byte.
            if (file.Size < 0) verification.Fail("Некорректный размер файла '" + file.Path + "'.");
            if (!Sha256Util.IsHexSha256(file.Sha256)) verification.Fail("Некорректная контрольная сумма файла '" + file.Path + "'.");
            if (string.IsNullOrWhiteSpace(file.Url))
            {
                verification.Fail("Для файла '" + file.Path + "' не указан адрес загрузки.");
            }
            else if (!IsAllowedUrl(file.Url))
            {
                verification.Fail($"Недопустимый адрес загрузки для файла '{file.Path}': '{file.Url}'.");
            }
        }
        var pakEntries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A missing patch list is treated as empty.
        foreach (var patch in manifest.PakPatches ?? new List<PakPatch>())
        {
            if (patch is null)
            {
                verification.Fail("Манифест содержит пустую запись изменения архива."); continue;
            }
            var pak = patch.Pak.Replace('\\', '/');
            // The archive named by a patch must match a file entry by normalized, case-insensitive
            // path; null file entries are ignored in this search.
            if (!manifest.Files.Any(f => f is not null && string.Equals(f.Path.Replace('\\', '/'), pak, StringComparison.OrdinalIgnoreCase)))
            {
                verification.Fail("Изменение архива ссылается на файл, которого нет в манифесте: '" + patch.Pak + "'.");
            }
            // When the path inside the archive is unsafe, the size, hash and URL checks for that
            // patch are skipped.
            if (!IsSafePakEntry(patch.Path))
            {
                verification.Fail("Недопустимый путь внутри архива: '" + patch.Path + "'.");
            }
            else {
            // The key joins archive and entry path with "!", so one entry name may appear in two
            // different archives but not twice in the same one.
            if (!pakEntries.Add(pak + "!" + patch.Path))
            {
                verification.Fail("Файл внутри архива указан дважды: '" + patch.Path + "'.");
            }
            // Size must be from 1 to MaxPakEntrySize, 268,435,456 bytes.
            if (patch.Size <= 0 || patch.Size > MaxPakEntrySize)
            {
                verification.Fail("Некорректный размер файла внутри архива '" + patch.Path + "'.");
            }
            if (!Sha256Util.IsHexSha256(patch.Sha256))
            {
                verification.Fail("Некорректная контрольная сумма файла внутри архива '" + patch.Path + "'.");
            }
            if (string.IsNullOrWhiteSpace(patch.Url) || !IsAllowedUrl(patch.Url))
            {
                verification.Fail("Недопустимый адрес загрузки для файла внутри архива '" + patch.Path + "'.");
            }
            }
        }
        return verification;
    }

    /// <summary>Путь внутри архива: только каталог <c>game/</c>, без абсолютных путей и
    /// <c>..</c>.</summary>
    public static bool IsSafePakEntry(string? entry)
    {
        // Null, blank or longer than 260 characters is rejected.
        if (string.IsNullOrWhiteSpace(entry) || entry.Length > 260) return false;
        // Backslashes, a leading slash and empty "//" segments are rejected before splitting.
        if (entry.Contains('\\') || entry.StartsWith('/') || entry.Contains("//", StringComparison.Ordinal)) return false;
        if (!entry.StartsWith("game/", StringComparison.OrdinalIgnoreCase)) return false;
        // Because every segment must be non-empty, "game/" alone fails: it splits into "game" and
        // "".
        foreach (var segment in entry.Split('/'))
        {
            if (segment is "" or "." or "..") return false;
            // Control characters and the listed wildcard and reserved characters are rejected in
            // any segment.
            if (segment.Any(c => char.IsControl(c) || c is '"' or '*' or ':' or '<' or '>' or '?' or '|')) return false;
        }
        return true;
    }

    /// <summary>Разрешены относительные адреса, HTTPS и HTTP только на loopback-адрес для отладки.</summary>
    public static bool IsAllowedUrl(string? url)
    {
        // Null or unparsable input fails here.
        if (!Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out var uri)) return false;
        // A relative address passes unless it contains ".." or begins with "//".
        if (!uri.IsAbsoluteUri) return !url!.Contains("..", StringComparison.Ordinal) && !url.StartsWith("//", StringComparison.Ordinal);
        // An absolute address must use HTTPS on any host, or HTTP only on a loopback address or
        // "localhost"; every other scheme fails.
        return uri.Scheme == Uri.UriSchemeHttps ||
            (uri.Scheme == Uri.UriSchemeHttp && (uri.IsLoopback || uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)));
    }
}
