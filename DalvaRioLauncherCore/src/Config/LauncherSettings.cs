/*
 * Holds the launcher's persisted settings and the server profiles they switch between, stored as
 * JSON in a per-user directory. Load reads settings.json and falls back to launcher.settings.json.
 * It then fills in whichever member of the two paired fields is blank (the two language fields,
 * and the install root and client executable) and normalizes update URLs. A file that fails to
 * load is copied aside and replaced by defaults. Save reconciles the same pairs, writes through a
 * temporary file and mirrors the default file into the legacy name. ResolveGamePaths turns any
 * path a user picks into an install root plus the path of archeage.exe. ApplyProfile and
 * GetOrCreateActiveProfile keep ActiveProfile and the flat connection fields in step with
 * Profiles.
 */
using System.Text.Json;
using DalvaRio.Launcher.Core.Models;

namespace DalvaRio.Launcher.Core.Config;

public sealed class LauncherSettings
{
    public string GameInstallPath { get; set; } = "";

    public string ClientExePath { get; set; } = "";

    public string LauncherVersion { get; set; } = "2.0.2";

    public string LastInstalledClientVersion { get; set; } = "";

    public string PreferredLanguage { get; set; } = "ru";

    public bool AutoCheckUpdates { get; set; } = true;

    public string ServerHost { get; set; } = "203.0.113.76";

    public ushort LoginPort { get; set; } = 1237;

    public string Locale { get; set; } = "en_us";

    public string WebsiteUrl { get; set; } = "https://launcher-site.example";

    public string UpdateBaseUrl { get; set; } = "https://cdn.launcher-site.example/updates/client/";

    public string LastUsername { get; set; } = "";

    public bool RememberLogin { get; set; } = true;

    public bool StaySignedIn { get; set; } = true;

    public string SavedUsername { get; set; } = "";

    public bool SkipSplash { get; set; }

    public bool AllowInsecureUpdates { get; set; }

    public string UiLanguage { get; set; } = "ru";

    public string DiscordUrl { get; set; } = "https://discord.gg/example";

    /// <summary>
    /// This default equals the Name of the first entry in DefaultProfiles, so a fresh instance
    /// finds that profile instead of creating one.
    /// </summary>
    public string ActiveProfile { get; set; } = "ArcheAge Classic RU — Public FORPSI (203.0.113.76)";

    public string GmPanelUrl { get; set; } = "http://127.0.0.1:5080";

    public string GmPanelExePath { get; set; } = "";

    public bool DeveloperMode { get; set; }

    /// <summary>
    /// Deserialization keeps this default list when the JSON has no "Profiles" member; an explicit
    /// null is handled by GetOrCreateActiveProfile and skipped by Load.
    /// </summary>
    public List<ServerProfile> Profiles { get; set; } = DefaultProfiles();

    /// <summary>
    /// Builds a new list on each call, so adding to one instance's Profiles never changes another
    /// instance's.
    /// </summary>
    public static List<ServerProfile> DefaultProfiles() => new()
    {
        // === FORPSI — real network access (default) ===
        new ServerProfile
        {
            Name = "ArcheAge Classic RU — Public FORPSI (203.0.113.76)",
            ServerHost = "203.0.113.76",
            LoginPort = 1237,
            ClientVersion = "1.2.4.13",
            ClientRevision = "r208022",
            PatchVersion = "1.0.0",
            TestMode = "PublicInternet",
            WebsiteUrl = "https://launcher-site.example",
            UpdateBaseUrl = "https://cdn.launcher-site.example/updates/client/"
        },
        new ServerProfile
        {
            Name = "ArcheAge Classic RU — Public Alpha (203.0.113.24)",
            ServerHost = "203.0.113.24",
            LoginPort = 1237,
            ClientVersion = "1.2.4.13",
            ClientRevision = "r208022",
            PatchVersion = "1.0.0",
            TestMode = "PublicInternet",
            WebsiteUrl = "http://203.0.113.24:5050",
            UpdateBaseUrl = "http://203.0.113.24:5050/updates/client/"
        },
        new ServerProfile
        {
            Name = "ArcheAge Classic RU — TestEnv (Локальный 2237)",
            ServerHost = "127.0.0.1",
            LoginPort = 2237,
            ClientVersion = "1.2.4.13",
            ClientRevision = "r208022",
            PatchVersion = "1.0.0",
            TestMode = "IsolatedTestEnv",
            WebsiteUrl = "http://127.0.0.1:5051",
            UpdateBaseUrl = "http://127.0.0.1:5051/updates/client/"
        },
        // === DEV / TEST — Radmin VPN ===
        new ServerProfile
        {
            Name = "ArcheAge Classic RU — TEST (Radmin VPN)",
            ServerHost = "203.0.113.170",
            LoginPort = 1237,
            ClientVersion = "1.2.4.13",
            ClientRevision = "r208022",
            PatchVersion = "1.0.0",
            TestMode = "RadminVPN",
            WebsiteUrl = "http://203.0.113.170:5050",
            UpdateBaseUrl = "http://203.0.113.170:5050/updates/client/"
        },
        // === DEV / TEST — Localhost loopback ===
        new ServerProfile
        {
            Name = "ArcheAge Classic RU — TEST (Локальный)",
            ServerHost = "127.0.0.1",
            LoginPort = 1237,
            ClientVersion = "1.2.4.13",
            ClientRevision = "r208022",
            PatchVersion = "1.0.0",
            TestMode = "LocalLoopback",
            WebsiteUrl = "http://127.0.0.1:5050",
            UpdateBaseUrl = "http://127.0.0.1:5050/updates/client/"
        }
    };

    /// <summary>
    /// Returns the element stored in Profiles, so edits to the returned profile persist in the
    /// list. A new profile built from the flat fields takes ServerProfile's defaults for its
    /// version, revision and TestMode values.
    /// </summary>
    public ServerProfile GetOrCreateActiveProfile()
    {
        Profiles ??= DefaultProfiles();
        // The name match ignores case; if two profiles differ only in case, the first one in the
        // list wins.
        var match = Profiles.FirstOrDefault(p => string.Equals(p.Name, ActiveProfile, StringComparison.OrdinalIgnoreCase));
        if (match is null)
        {
            match = new ServerProfile
            {
                Name = string.IsNullOrWhiteSpace(ActiveProfile) ? "ArcheAge Classic RU — TEST" : ActiveProfile,
                ServerHost = ServerHost,
                LoginPort = LoginPort,
                WebsiteUrl = WebsiteUrl,
                UpdateBaseUrl = UpdateBaseUrl
            };
            Profiles.Add(match);
            ActiveProfile = match.Name;
        }
        return match;
    }

    /// <summary>
    /// Copies only the connection fields onto the flat settings; the profile is not added to
    /// Profiles, and its version fields are not copied.
    /// </summary>
    public void ApplyProfile(ServerProfile profile)
    {
        ActiveProfile = profile.Name;
        ServerHost = profile.ServerHost;
        LoginPort = profile.LoginPort;
        WebsiteUrl = profile.WebsiteUrl;
        UpdateBaseUrl = profile.UpdateBaseUrl;
    }

    /// <summary>
    /// Checked in this order: the environment variable, then LocalApplicationData, then
    /// ApplicationData, then UserProfile\AppData\Local. The environment value is returned as given,
    /// without the DalvaRioRU subfolder. The getter is re-read on each access, so the paths derived
    /// from it follow later changes to the variable.
    /// </summary>
    public static string DefaultSettingsDirectory
    {
        get
        {
            var fromEnv = Environment.GetEnvironmentVariable("AACLASSIC_SETTINGS_DIR");
            if (!string.IsNullOrWhiteSpace(fromEnv))
            {
                return fromEnv;
            }

            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(localAppData))
            {
                localAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            }

            if (string.IsNullOrWhiteSpace(localAppData))
            {
                localAppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "Local");
            }

            return Path.Combine(localAppData, "DalvaRioRU");
        }
    }

    public static string DefaultLogsDirectory => Path.Combine(DefaultSettingsDirectory, "Logs");

    public static string DefaultSettingsPath => Path.Combine(DefaultSettingsDirectory, "settings.json");

    public static string LegacySettingsPath => Path.Combine(DefaultSettingsDirectory, "launcher.settings.json");

    /// <summary>
    /// Blank input gives ("", ""); every other input yields a root and an executable path, since
    /// all exceptions fall through to the last catch.
    /// </summary>
    public static (string GameInstallPath, string ClientExePath) ResolveGamePaths(string inputPath)
    {
        if (string.IsNullOrWhiteSpace(inputPath))
        {
            return ("", "");
        }

        // Removes surrounding quotes left by pasted paths, so "\"D:\Game\bin32\archeage.exe\""
        // becomes D:\Game\bin32\archeage.exe.
        var clean = inputPath.Trim().Trim('"', '\'');
        if (string.IsNullOrWhiteSpace(clean))
        {
            return ("", "");
        }

        try
        {
            // Relative input resolves against the current directory; invalid characters throw here
            // and reach the final catch.
            var full = Path.GetFullPath(clean);

            if (File.Exists(full))
            {
                var dir = Path.GetDirectoryName(full) ?? "";
                // Example: picking D:\Game\bin32\archeage.exe gives the root D:\Game, because the
                // bin32 level is stripped.
                if (string.Equals(Path.GetFileName(full), "archeage.exe", StringComparison.OrdinalIgnoreCase))
                {
                    if (Path.GetFileName(dir).Equals("bin32", StringComparison.OrdinalIgnoreCase))
                    {
                        return (Path.GetDirectoryName(dir) ?? dir, full);
                    }
                    return (dir, full);
                }

                // Any other file picked is treated as a hint to its folder: the code checks that
                // folder's bin32, then the folder itself, then the parent's bin32.
                var inBin32 = Path.Combine(dir, "bin32", "archeage.exe");
                if (File.Exists(inBin32))
                {
                    return (dir, inBin32);
                }

                var inRoot = Path.Combine(dir, "archeage.exe");
                if (File.Exists(inRoot))
                {
                    return (Path.GetFileName(dir).Equals("bin32", StringComparison.OrdinalIgnoreCase) ? Path.GetDirectoryName(dir) ?? dir : dir, inRoot);
                }

                var parent = Path.GetDirectoryName(dir);
                if (!string.IsNullOrEmpty(parent))
                {
                    var parentBin = Path.Combine(parent, "bin32", "archeage.exe");
                    if (File.Exists(parentBin))
                    {
                        return (parent, parentBin);
                    }
                }
                // If no archeage.exe is found nearby, the picked file itself becomes the client
                // executable.
                return (dir, full);
            }

            if (Directory.Exists(full))
            {
                // A folder named bin32 is treated as the executable's folder without checking that
                // archeage.exe exists in it.
                if (Path.GetFileName(full).Equals("bin32", StringComparison.OrdinalIgnoreCase))
                {
                    var root = Path.GetDirectoryName(full) ?? full;
                    var exe = Path.Combine(full, "archeage.exe");
                    return (root, exe);
                }

                var bin32 = Path.Combine(full, "bin32", "archeage.exe");
                if (File.Exists(bin32))
                {
                    return (full, bin32);
                }

                var rootExe = Path.Combine(full, "archeage.exe");
                if (File.Exists(rootExe))
                {
                    return (full, rootExe);
                }

                try
                {
                    // Searches at most three levels down and skips unreadable folders; enumeration
                    // errors are swallowed by the empty catch.
                    var allExes = Directory.GetFiles(full, "archeage.exe", new EnumerationOptions
                    {
                        RecurseSubdirectories = true,
                        MaxRecursionDepth = 3,
                        IgnoreInaccessible = true
                    });
                    if (allExes.Length > 0)
                    {
                        // Prefers the first hit whose full path contains "bin32" anywhere.
                        // Otherwise it takes the first hit in enumeration order, which the file
                        // system does not guarantee.
                        var preferred = allExes.FirstOrDefault(p => p.Contains("bin32", StringComparison.OrdinalIgnoreCase)) ?? allExes[0];
                        var foundDir = Path.GetDirectoryName(preferred) ?? "";
                        var gameRoot = Path.GetFileName(foundDir).Equals("bin32", StringComparison.OrdinalIgnoreCase)
                            ? (Path.GetDirectoryName(foundDir) ?? foundDir)
                            : foundDir;
                        return (gameRoot, preferred);
                    }
                }
                catch
                {
                }

                // With nothing found, the code still returns the expected bin32 location, even
                // though that file does not exist.
                return (full, bin32);
            }

            // The path does not exist, so the result is decided from the shape of the string
            // alone.
            if (clean.EndsWith("archeage.exe", StringComparison.OrdinalIgnoreCase))
            {
                var dir = Path.GetDirectoryName(clean) ?? "";
                var root = dir.EndsWith("bin32", StringComparison.OrdinalIgnoreCase) ? (Path.GetDirectoryName(dir) ?? dir) : dir;
                return (root, clean);
            }

            if (clean.EndsWith("bin32", StringComparison.OrdinalIgnoreCase))
            {
                return (Path.GetDirectoryName(clean) ?? clean, Path.Combine(clean, "archeage.exe"));
            }

            // Any other missing path is assumed to be a root with the layout
            // root\bin32\archeage.exe.
            return (clean, Path.Combine(clean, "bin32", "archeage.exe"));
        }
        catch
        {
            // The same default layout is built from the unresolved input.
            return (clean, Path.Combine(clean, "bin32", "archeage.exe"));
        }
    }

    /// <summary>
    /// Overwrites both fields together, so blank input clears both.
    /// </summary>
    public void SetGamePath(string inputPath)
    {
        var (gameRoot, clientExe) = ResolveGamePaths(inputPath);
        GameInstallPath = gameRoot;
        ClientExePath = clientExe;
    }

    /// <summary>
    /// Blank input, or a URL on the main website host that is not its cdn subdomain, becomes the
    /// fixed CDN update URL. Any other URL only gains a trailing slash, so ".../updates/client"
    /// becomes ".../updates/client/" and file names append under it.
    /// </summary>
    public static string NormalizeUpdateUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return "https://cdn.launcher-site.example/updates/client/";
        }

        var cleaned = url.Trim();
        if (cleaned.Contains("launcher-site.example", StringComparison.OrdinalIgnoreCase) &&
            !cleaned.Contains("cdn.launcher-site.example", StringComparison.OrdinalIgnoreCase))
        {
            return "https://cdn.launcher-site.example/updates/client/";
        }

        return cleaned.EndsWith('/') ? cleaned : cleaned + "/";
    }

    /// <summary>
    /// Only a default-path load falls back to the legacy file; a missing explicit path returns
    /// defaults at once.
    /// </summary>
    public static LauncherSettings Load(string? path = null)
    {
        var target = path ?? DefaultSettingsPath;
        if (!File.Exists(target))
        {
            if (path is null && File.Exists(LegacySettingsPath))
            {
                target = LegacySettingsPath;
            }
            else
            {
                return new LauncherSettings();
            }
        }

        try
        {
            var json = File.ReadAllText(target);
            // An empty file returns defaults without making a backup copy.
            if (string.IsNullOrWhiteSpace(json))
            {
                return new LauncherSettings();
            }
            // A file holding the JSON literal null also yields defaults.
            var settings = JsonSerializer.Deserialize(json, LauncherJsonContext.Default.LauncherSettings) ?? new LauncherSettings();

            // Both language fields default to "ru", so they are blank only when the file sets them
            // to empty; each blank one is filled from the other.
            if (string.IsNullOrWhiteSpace(settings.PreferredLanguage) && !string.IsNullOrWhiteSpace(settings.UiLanguage))
            {
                settings.PreferredLanguage = settings.UiLanguage;
            }

            if (string.IsNullOrWhiteSpace(settings.UiLanguage) && !string.IsNullOrWhiteSpace(settings.PreferredLanguage))
            {
                settings.UiLanguage = settings.PreferredLanguage;
            }

            // Fills whichever of the install root and executable is missing from the other; when
            // both are set, neither is changed.
            if (string.IsNullOrWhiteSpace(settings.GameInstallPath) && !string.IsNullOrWhiteSpace(settings.ClientExePath))
            {
                var (root, _) = ResolveGamePaths(settings.ClientExePath);
                settings.GameInstallPath = root;
            }
            else if (!string.IsNullOrWhiteSpace(settings.GameInstallPath) && string.IsNullOrWhiteSpace(settings.ClientExePath))
            {
                var (_, exe) = ResolveGamePaths(settings.GameInstallPath);
                settings.ClientExePath = exe;
            }

            // A profile whose UpdateBaseUrl is null or blank also gets the fixed CDN URL.
            settings.UpdateBaseUrl = NormalizeUpdateUrl(settings.UpdateBaseUrl);
            if (settings.Profiles is not null)
            {
                foreach (var p in settings.Profiles)
                {
                    p.UpdateBaseUrl = NormalizeUpdateUrl(p.UpdateBaseUrl);
                }
            }

            return settings;
        }
        catch (Exception)
        {
            try
            {
                // Any failure to read or parse copies the file to a .corrupted.bak beside it,
                // replacing an earlier backup. The next Save then overwrites the original with
                // defaults.
                File.Copy(target, target + ".corrupted.bak", overwrite: true);
            }
            catch
            {
            }
            return new LauncherSettings();
        }
    }

    /// <summary>
    /// Every error is swallowed, so callers cannot tell whether anything was written.
    /// </summary>
    public void Save(string? path = null)
    {
        try
        {
            // On save PreferredLanguage wins whenever it is set, whereas Load only fills blanks.
            if (!string.IsNullOrWhiteSpace(PreferredLanguage))
            {
                UiLanguage = PreferredLanguage;
            }
            else if (!string.IsNullOrWhiteSpace(UiLanguage))
            {
                PreferredLanguage = UiLanguage;
            }

            // Only the install root is filled from the executable here; a blank ClientExePath is
            // left blank.
            if (!string.IsNullOrWhiteSpace(ClientExePath) && string.IsNullOrWhiteSpace(GameInstallPath))
            {
                var (root, _) = ResolveGamePaths(ClientExePath);
                GameInstallPath = root;
            }
            path ??= DefaultSettingsPath;
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            var json = JsonSerializer.Serialize(this, LauncherJsonContext.Default.LauncherSettings);

            // Writing a temporary file and then moving it over the target means an interrupted
            // write leaves the previous settings intact. A leftover .tmp file is overwritten on
            // the next save.
            var tempTarget = path + ".tmp";
            File.WriteAllText(tempTarget, json);
            File.Move(tempTarget, path, overwrite: true);

            // An exact string comparison, so an equivalent path spelled differently skips the
            // mirror write; failures writing the legacy copy are ignored.
            if (path == DefaultSettingsPath)
            {
                try
                {
                    File.WriteAllText(LegacySettingsPath, json);
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns null for relative or malformed URLs instead of throwing.
    /// </summary>
    public Uri? TryGetWebsiteUri()
    {
        return Uri.TryCreate(WebsiteUrl, UriKind.Absolute, out var uri) ? uri : null;
    }

    public Uri? TryGetUpdateBaseUri()
    {
        return Uri.TryCreate(UpdateBaseUrl, UriKind.Absolute, out var uri) ? uri : null;
    }
}

/// <summary>
/// Defaults point at the loopback host, and ToString returns Name, so a profile appears as its name
/// wherever it is converted to a string.
/// </summary>
public sealed class ServerProfile
{
    public string Name { get; set; } = "ArcheAge Classic RU — TEST";

    public string ServerHost { get; set; } = "127.0.0.1";

    public ushort LoginPort { get; set; } = 1237;

    public string ClientVersion { get; set; } = "1.2.4.13";

    public string ClientRevision { get; set; } = "r208022";

    public string PatchVersion { get; set; } = "1.0.0";

    public string TestMode { get; set; } = "IsolatedTest";

    public string WebsiteUrl { get; set; } = "http://127.0.0.1:5050";

    public string UpdateBaseUrl { get; set; } = "http://127.0.0.1:5050/updates/client/";

    public override string ToString() => Name;
}
