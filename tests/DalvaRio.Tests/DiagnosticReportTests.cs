using System.IO.Compression;
using DalvaRio.Launcher.Core.Diagnostics;
using DalvaRio.Launcher.Core.Update;

namespace DalvaRio.Tests;

public sealed class DiagnosticReportTests
{
    private static Dictionary<string, string> Entries(string zipPath)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        return zip.Entries.ToDictionary(e => e.FullName, e => new StreamReader(e.Open()).ReadToEnd());
    }

    [Fact]
    public async Task ReportHoldsSummaryEnvironmentNetworkVersionsAndMaskedLog()
    {
        using var dir = new TempDir();
        var root = Path.Combine(dir.Path, "client");
        dir.File("client/bin32/archeage.exe", "exe");
        new ReleaseState { Release = "1.0.3", Era = "1.0", ClientRevision = "r208022" }.Save(root);

        var result = await DiagnosticReportService.GenerateReportAsync(root, "127.0.0.1", 1,
            recentLogs: ["login password=hunter2 ok"], fileCheckSummaryJson: "{}", outputDirectory: Path.Combine(dir.Path, "out"),
            crashSummary: "crash", clientStartedUtc: DateTime.UtcNow.AddMinutes(-1));

        Assert.True(result.Success, result.ErrorMessage);
        var entries = Entries(result.ZipPath);
        Assert.Equal(["client-directx.txt", "client-release.txt", "client-session.txt", "crash-summary.txt", "file-check.json",
            "launcher.log", "network-check.txt", "summary.txt", "versions.json"], entries.Keys.Order());
        Assert.Contains("--- ОКРУЖЕНИЕ КЛИЕНТА ---", entries["summary.txt"]);
        Assert.Contains("Установленный релиз: 1.0.3", entries["summary.txt"]);
        Assert.Contains("d3dx9_42.dll: не найдена", entries["client-directx.txt"]);
        Assert.Contains("[ДИАГНОСТИКА ВЫЛЕТА]", entries["client-session.txt"]);
        Assert.Contains("[ОШИБКА] Порт 1 (Login Server)", entries["network-check.txt"]);
        Assert.Contains("\"ServerHost\": \"127.0.0.1\"", entries["versions.json"]);
        Assert.Equal("login password=***PROTECTED*** ok", entries["launcher.log"].Trim());
    }

    [Fact]
    public async Task BlankClientPathGivesASectionAndNoClientFiles()
    {
        using var dir = new TempDir();

        var result = await DiagnosticReportService.GenerateReportAsync("", "127.0.0.1", 1, outputDirectory: dir.Path);

        var entries = Entries(result.ZipPath);
        Assert.Contains("окружение клиента не собрано", entries["summary.txt"]);
        Assert.Equal(["network-check.txt", "summary.txt", "versions.json"], entries.Keys.Order());
    }

    [Fact]
    public void SanitizeMasksSecrets()
    {
        Assert.Equal("user=a Password: ***PROTECTED***;next", DiagnosticReportService.SanitizeLogLine("user=a Password: s3cr3t;next"));
        var masked = DiagnosticReportService.SanitizeLogLine("ticket=abc&hash=def key=ghi");
        Assert.DoesNotContain("abc", masked);
        Assert.DoesNotContain("def", masked);
        Assert.DoesNotContain("ghi", masked);
        Assert.Equal("nothing here", DiagnosticReportService.SanitizeLogLine("nothing here"));
        Assert.Equal("", DiagnosticReportService.SanitizeLogLine(null!));
    }
}
