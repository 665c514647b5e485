using DalvaRio.Launcher.Core.Models;
using DalvaRio.Launcher.Core.Services;
using DalvaRio.Launcher.Core.Update;

namespace DalvaRio.Tests;

public sealed class IntegrityTests : IDisposable
{
    private readonly TempDir _client = new();

    public void Dispose() => _client.Dispose();

    [Fact]
    public async Task FastComparesSizesOnly()
    {
        _client.File("bin32/ok.dll", "good");
        _client.File("bin32/size.dll", "longer than expected");
        _client.File("bin32/hash.dll", "evil");
        var manifest = new LauncherManifest
        {
            Files = [TestData.Entry("bin32/ok.dll", "good"), TestData.Entry("bin32/size.dll", "short"), TestData.Entry("bin32/hash.dll", "good"), TestData.Entry("bin32/gone.dll", "x"), TestData.Entry("../escape.dll", "x"), TestData.Entry("release.json", "x")],
        };

        var report = await IntegrityCheckService.CheckClientAsync(_client.Path, manifest, IntegrityCheckMode.Fast);

        Assert.Equal((6, 2, 1, 1), (report.TotalFiles, report.ValidFiles, report.CorruptedFiles, report.MissingFiles));
        Assert.Equal(["bin32/size.dll", "bin32/gone.dll"], report.Problems.Select(p => p.RelativePath));
        Assert.False(report.IsHealthy);
    }

    [Fact]
    public async Task PatchedPakWithMatchingStateIsIntactUntilTouched()
    {
        var pak = _client.File("game_pak");
        TestData.MakePak(pak, ("game/config.xml", "patched config"));
        var manifest = new LauncherManifest
        {
            Files = [TestData.Entry("game_pak", "the original unpatched archive")],
            PakPatches = [new() { Pak = "game_pak", Path = "game/config.xml", Size = 14, Sha256 = TestData.Sha("patched config") }],
        };
        var state = new ReleaseState { Release = "1.0.0" };
        state.PatchedPaks["Game_Pak"] = PatchedPakState.Capture(pak, manifest.Files[0].Sha256);
        state.Save(_client.Path);

        var full = await IntegrityCheckService.CheckClientAsync(_client.Path, manifest, IntegrityCheckMode.Full);
        Assert.True(full.IsHealthy);
        Assert.Equal(1, full.ValidFiles);

        File.SetLastWriteTimeUtc(pak, DateTime.UtcNow.AddMinutes(-5));
        var touched = await IntegrityCheckService.CheckClientAsync(_client.Path, manifest, IntegrityCheckMode.Fast);
        Assert.Equal(1, touched.CorruptedFiles);
    }
}
