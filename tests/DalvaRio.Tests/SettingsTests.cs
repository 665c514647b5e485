using DalvaRio.Launcher.Core.Config;

namespace DalvaRio.Tests;

[Collection("ProcessWide")]
public sealed class SettingsTests : IDisposable
{
    private readonly TempDir _dir = new();

    public SettingsTests() => Environment.SetEnvironmentVariable("AACLASSIC_SETTINGS_DIR", _dir.Path);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("AACLASSIC_SETTINGS_DIR", null);
        _dir.Dispose();
    }

    [Fact]
    public void SaveThenLoadKeepsValuesAndProfiles()
    {
        var settings = new LauncherSettings { LastUsername = "tester", PreferredLanguage = "en", UpdateBaseUrl = "http://127.0.0.1:5050/u" };
        settings.Profiles.Add(new ServerProfile { Name = "Mine", ServerHost = "127.0.0.1", LoginPort = 4000 });
        settings.Save();

        Assert.True(File.Exists(LauncherSettings.LegacySettingsPath));
        var loaded = LauncherSettings.Load();
        Assert.Equal("tester", loaded.LastUsername);
        Assert.Equal("en", loaded.UiLanguage);
        Assert.Equal("http://127.0.0.1:5050/u/", loaded.UpdateBaseUrl);
        Assert.Equal(4000, loaded.Profiles.Single(p => p.Name == "Mine").LoginPort);
        Assert.Equal(LauncherSettings.DefaultProfiles().Count + 1, loaded.Profiles.Count);

        // Without settings.json the legacy copy is read.
        File.Delete(LauncherSettings.DefaultSettingsPath);
        Assert.Equal("tester", LauncherSettings.Load().LastUsername);
    }

    [Fact]
    public void CorruptFileLoadsDefaultsAndIsBackedUp()
    {
        File.WriteAllText(LauncherSettings.DefaultSettingsPath, "{ not json");

        var loaded = LauncherSettings.Load();

        Assert.Equal(new LauncherSettings().ActiveProfile, loaded.ActiveProfile);
        Assert.Equal("{ not json", File.ReadAllText(LauncherSettings.DefaultSettingsPath + ".corrupted.bak"));
    }

    [Fact]
    public void ProfilesAreFoundCreatedAndApplied()
    {
        var settings = new LauncherSettings();
        var local = settings.Profiles.Single(p => p.TestMode == "LocalLoopback");
        settings.ApplyProfile(local);
        Assert.Same(local, settings.GetOrCreateActiveProfile());
        Assert.Equal("http://127.0.0.1:5050", settings.WebsiteUrl);
        Assert.Equal(local.UpdateBaseUrl, settings.UpdateBaseUrl);

        settings.ActiveProfile = "Unknown";
        settings.ServerHost = "10.0.0.1";
        var created = settings.GetOrCreateActiveProfile();
        Assert.Equal(("Unknown", "10.0.0.1"), (created.Name, created.ServerHost));
        Assert.Contains(created, settings.Profiles);
    }

    [Fact]
    public void GamePathsResolveFromExeFolderOrBin32()
    {
        var exe = _dir.File("game/bin32/archeage.exe", "x");
        var root = Path.Combine(_dir.Path, "game");

        Assert.Equal((root, exe), LauncherSettings.ResolveGamePaths(exe));
        Assert.Equal((root, exe), LauncherSettings.ResolveGamePaths("\"" + root + "\""));
        Assert.Equal((root, exe), LauncherSettings.ResolveGamePaths(Path.GetDirectoryName(exe)!));
        Assert.Equal(("", ""), LauncherSettings.ResolveGamePaths("  "));

        var settings = new LauncherSettings();
        settings.SetGamePath(Path.Combine(root, "bin32"));
        Assert.Equal((root, exe), (settings.GameInstallPath, settings.ClientExePath));
    }

    [Theory]
    [InlineData(null, "https://cdn.launcher-site.example/updates/client/")]
    [InlineData("https://launcher-site.example/updates/", "https://cdn.launcher-site.example/updates/client/")]
    [InlineData(" http://127.0.0.1:5050/updates/client ", "http://127.0.0.1:5050/updates/client/")]
    public void UpdateUrlIsNormalized(string? input, string expected)
        => Assert.Equal(expected, LauncherSettings.NormalizeUpdateUrl(input));
}
