using DalvaRio.Launcher.Core.Services;

namespace DalvaRio.Tests;

[Collection("LauncherSite")]
public sealed class SelfUpdateTests(LauncherSiteFixture site)
{
    [Fact]
    public async Task ReleaseWithoutOrWithWrongSignatureIsRefused()
    {
        site.Put("downloads/launcher-release.json", """{ "version": "9.0.0", "file": "DalvaRioLauncher.zip", "sha256": "00" }""");
        File.Delete(Path.Combine(site.Data.Path, "downloads", "launcher-release.sig"));

        var unsigned = await LauncherSelfUpdateService.CheckForUpdateAsync(site.Url, new Version(1, 0));
        Assert.False(unsigned.UpdateNeeded);
        Assert.Null(unsigned.Release);
        Assert.StartsWith(LauncherSelfUpdateService.SignaturePrefix, unsigned.ErrorMessage);

        site.Put("downloads/launcher-release.sig", Convert.ToBase64String(new byte[384]));
        var forged = await LauncherSelfUpdateService.CheckForUpdateAsync(site.Url, new Version(1, 0));
        Assert.Null(forged.Release);
        Assert.StartsWith(LauncherSelfUpdateService.SignaturePrefix, forged.ErrorMessage);
        Assert.NotEqual(unsigned.ErrorMessage, forged.ErrorMessage);
    }

    [Fact]
    public async Task DownloadWithWrongHashIsRefusedAndNothingStarts()
    {
        site.Put("downloads/DalvaRioLauncher.zip", "not the release the description names");
        var release = new LauncherReleaseInfo { Version = "9.0.0", Sha256 = TestData.Sha("other bytes"), DownloadUrl = site.Url + "/downloads/DalvaRioLauncher.zip" };

        var (success, error) = await LauncherSelfUpdateService.DownloadAndApplyUpdateAsync(release, (IProgress<LauncherUpdateProgress>?)null);

        Assert.False(success);
        Assert.Contains("контрольная сумма не совпадает", error);
        var work = Path.Combine(Path.GetTempPath(), "DalvaRioUpdate");
        Assert.False(Directory.Exists(Path.Combine(work, "extracted")));
        Assert.False(File.Exists(Path.Combine(work, "update.zip")));
    }
}
