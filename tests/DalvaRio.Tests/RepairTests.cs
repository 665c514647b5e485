using System.Text;
using System.Text.Json;
using DalvaRio.Launcher.Core.Models;
using DalvaRio.Launcher.Core.Services;
using DalvaRio.Launcher.Core.Update;

namespace DalvaRio.Tests;

[Collection("LauncherSite")]
public sealed class RepairTests(LauncherSiteFixture site) : IDisposable
{
    private readonly TempDir _client = new();
    private readonly string _updates = "updates/" + Guid.NewGuid().ToString("N");

    public void Dispose() => _client.Dispose();

    /// <summary>Publishes the manifest (with a signature no key made) and its files on the stand-in.</summary>
    private async Task<LauncherManifest> PublishAsync(LauncherManifest manifest, params (string Path, string Text)[] files)
    {
        foreach (var (path, text) in files) site.Put($"{_updates}/{path}", text);
        site.Put($"{_updates}/manifest.json", JsonSerializer.Serialize(manifest, LauncherJsonContext.Default.LauncherManifest));
        site.Put($"{_updates}/manifest.sig", Convert.ToBase64String(new byte[384]));

        using var source = new HttpUpdateSource(new Uri($"{site.Url}/{_updates}/"));
        var payload = await source.FetchManifestAsync(CancellationToken.None);
        Assert.False(ManifestSignature.Verify(payload.Json, payload.SignatureBase64));
        return JsonSerializer.Deserialize(payload.Json, LauncherJsonContext.Default.LauncherManifest)!;
    }

    [Fact]
    public async Task FullCheckFindsAndRepairReplacesFilesAndPakEntries()
    {
        _client.File("bin32/b.dll", "old b");
        var pak = _client.File("game_pak");
        TestData.MakePak(pak, ("game/config.xml", "old config"));
        var baseSha = TestData.Sha("base pak");
        var state = new ReleaseState { Release = "1.0.0" };
        state.PatchedPaks["game_pak"] = PatchedPakState.Capture(pak, baseSha);
        state.Save(_client.Path);
        var manifest = await PublishAsync(new LauncherManifest
        {
            Files = [TestData.Entry("bin32/a.dll", "new a"), TestData.Entry("bin32/b.dll", "new b"), new() { Path = "game_pak", Size = new FileInfo(pak).Length, Sha256 = baseSha, Url = "game_pak" }],
            PakPatches = [new() { Pak = "game_pak", Path = "game/config.xml", Size = 10, Sha256 = TestData.Sha("new config"), Url = "pak/config.xml" }],
        }, ("bin32/a.dll", "new a"), ("bin32/b.dll", "new b"), ("pak/config.xml", "new config"));

        var report = await IntegrityCheckService.CheckClientAsync(_client.Path, manifest, IntegrityCheckMode.Full);
        Assert.Equal((1, 2), (report.MissingFiles, report.CorruptedFiles));
        Assert.Equal(["bin32/a.dll", "bin32/b.dll", "game_pak!game/config.xml"], report.Problems.Select(p => p.RelativePath).Order());

        using var source = new HttpUpdateSource(new Uri($"{site.Url}/{_updates}/"));
        var result = await IntegrityCheckService.RepairAsync(_client.Path, report, source, manifest: manifest);

        Assert.True(result.Success, result.Error);
        Assert.Equal(3, result.ReplacedFiles.Count);
        Assert.Equal("new a", File.ReadAllText(Path.Combine(_client.Path, "bin32", "a.dll")));
        Assert.Equal("new b", File.ReadAllText(Path.Combine(_client.Path, "bin32", "b.dll")));
        var backup = Directory.GetFiles(Path.Combine(_client.Path, ".launcher-backup"), "b.dll", SearchOption.AllDirectories);
        Assert.Equal("old b", File.ReadAllText(Assert.Single(backup)));
        Assert.True((await IntegrityCheckService.CheckClientAsync(_client.Path, manifest, IntegrityCheckMode.Full)).IsHealthy);
    }

    [Fact]
    public async Task DownloadWithWrongHashFailsTheRepair()
    {
        var manifest = await PublishAsync(new LauncherManifest { Files = [TestData.Entry("bin32/a.dll", "expected")] }, ("bin32/a.dll", "tampered"));
        var report = await IntegrityCheckService.CheckClientAsync(_client.Path, manifest, IntegrityCheckMode.Fast);

        using var source = new HttpUpdateSource(new Uri($"{site.Url}/{_updates}/"));
        var result = await IntegrityCheckService.RepairAsync(_client.Path, report, source, manifest: manifest);

        Assert.False(result.Success);
        Assert.Contains("bin32/a.dll", result.Error);
        Assert.False(File.Exists(Path.Combine(_client.Path, "bin32", "a.dll")));
    }

    [Fact]
    public async Task DownloadResumesAPartialFile()
    {
        var text = new string('r', 5000);
        site.Put($"{_updates}/big.bin", text);
        var destination = _client.File("big.part", text[..1200] );

        using var source = new HttpUpdateSource(new Uri($"{site.Url}/{_updates}/"));
        await source.DownloadFileAsync(new ManifestFile { Path = "big.bin", Size = 5000, Url = "big.bin" }, destination, null, CancellationToken.None);

        Assert.Equal(text, File.ReadAllText(destination));
    }
}
