using DalvaRio.Launcher.Core.Models;
using DalvaRio.Launcher.Core.Update;

namespace DalvaRio.Tests;

public sealed class ManifestTests
{
    private static readonly string Hash = TestData.Sha("x");

    private static LauncherManifest Good() => new()
    {
        Product = "DalvaRioRU", Release = "1.0.1", Era = "1.0", Channel = "classic", ClientRevision = "208022",
        Files = [new() { Path = "bin32/x.dll", Size = 1, Sha256 = Hash, Url = "bin32/x.dll" }, new() { Path = "game_pak", Size = 1, Sha256 = Hash, Url = "https://cdn.example/game_pak" }],
        PakPatches = [new() { Pak = "game_pak", Path = "game/x.xml", Size = 1, Sha256 = Hash, Url = "http://127.0.0.1/x.xml" }],
    };

    [Fact]
    public void GoodManifestPasses() => Assert.Empty(ManifestValidator.Validate(Good()).Errors);

    [Fact]
    public void EachBrokenRuleIsReported()
    {
        var manifest = Good();
        manifest.Product = "Other";
        manifest.Channel = "beta";
        manifest.MinLauncherVersion = "1.5.0";
        manifest.Files.AddRange([
            new() { Path = "../outside.dll", Size = 1, Sha256 = Hash, Url = "a" },
            new() { Path = ".launcher-backup/x", Size = 1, Sha256 = Hash, Url = "a" },
            new() { Path = "BIN32\\X.dll", Size = 1, Sha256 = Hash, Url = "a" },
            new() { Path = "bad-hash.dll", Size = 1, Sha256 = "zz", Url = "a" },
            new() { Path = "http.dll", Size = 1, Sha256 = Hash, Url = "http://mirror.example/http.dll" },
        ]);
        manifest.PakPatches.Add(new() { Pak = "other_pak", Path = "game/y.xml", Size = 1, Sha256 = Hash, Url = "y.xml" });

        var errors = ManifestValidator.Validate(manifest, currentLauncherVersion: new Version(1, 2, 0)).Errors;

        string[] expected = ["другому продукту", "Канал обновлений 'beta'", "требуется лаунчер 1.5.0", "Недопустимый путь в манифесте: '../outside.dll'",
            "пользовательский файл: '.launcher-backup/x'", "дважды: 'BIN32\\X.dll'", "контрольная сумма файла 'bad-hash.dll'",
            "адрес загрузки для файла 'http.dll'", "которого нет в манифесте: 'other_pak'"];
        Assert.True(expected.Length == errors.Count, string.Join("\n", errors));
        foreach (var fragment in expected) Assert.Contains(errors, e => e.Contains(fragment));
        Assert.Equal("Манифест пуст или повреждён.", Assert.Single(ManifestValidator.Validate(null).Errors));
    }

    [Fact]
    public void WrongSignaturesAreRefused()
    {
        var json = ManifestSignature.Utf8("""{"product":"DalvaRioRU"}""");
        Assert.False(ManifestSignature.Verify(json, Convert.ToBase64String(new byte[384])));
        Assert.False(ManifestSignature.Verify(json, "not base64!"));
        Assert.False(ManifestSignature.Verify(json, " "));
    }

    [Fact]
    public void PathGuardKeepsPathsUnderTheRoot()
    {
        var root = Path.Combine(Path.GetTempPath(), "client");
        Assert.Equal(Path.Combine(root, "bin32", "x.dll"), PathGuard.ResolveUnderRoot(root, "bin32\\x.dll"));
        foreach (var bad in new[] { "../x", "bin32/../../x", "/etc/passwd", "C:x", "bin32/con.txt", "COM1", "a./b", "" })
            Assert.Null(PathGuard.ResolveUnderRoot(root, bad));
        Assert.NotNull(PathGuard.ResolveUnderRoot(root, "COM10"));
        Assert.True(PathGuard.IsProtectedUserPath("/.launcher-tmp/a"));
        Assert.True(PathGuard.IsProtectedUserPath("game/customticket.xml"));
        Assert.False(PathGuard.IsProtectedUserPath("game/.launcher-x"));
    }
}
