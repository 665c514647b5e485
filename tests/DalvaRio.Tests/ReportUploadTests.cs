using DalvaRio.Launcher.Core.Diagnostics;

namespace DalvaRio.Tests;

[Collection("LauncherSite")]
public sealed class ReportUploadTests(LauncherSiteFixture site)
{
    private string Uploaded(string ticketId) => Path.Combine(site.Data.Path, "uploads", ticketId);

    [Fact]
    public async Task UploadStoresTheReportAndReturnsItsTicket()
    {
        using var dir = new TempDir();
        var zip = dir.File("report.zip", "zip bytes");

        var (success, ticketId, message) = await DiagnosticReportService.UploadReportAsync(zip, site.Url, category: "user_report", userNote: "не запускается");

        Assert.True(success, message);
        Assert.Equal("zip bytes", File.ReadAllText(Path.Combine(Uploaded(ticketId), "report.zip")));
        Assert.Contains("не запускается", File.ReadAllText(Path.Combine(Uploaded(ticketId), "fields.json")));

        var missing = await DiagnosticReportService.UploadReportAsync(Path.Combine(dir.Path, "none.zip"), site.Url);
        Assert.False(missing.Success);
    }

    [Fact]
    public async Task AutoReportIsSentOnceThenThrottled()
    {
        var category = "test_" + Guid.NewGuid().ToString("N");

        var first = await DiagnosticReportService.AutoReportErrorAsync(category, "Клиент упал\nстек 1", "", "127.0.0.1", 1, site.Url);
        var second = await DiagnosticReportService.AutoReportErrorAsync(category, "Клиент упал\nстек 2", "", "127.0.0.1", 1, site.Url);

        Assert.True(first.Sent);
        var zip = Assert.Single(Directory.GetFiles(Uploaded(first.TicketId), "*.zip"));
        File.Delete(Path.Combine(DiagnosticReportService.DiagnosticsDirectory, Path.GetFileName(zip)));
        Assert.Equal((false, ""), second);
    }
}
