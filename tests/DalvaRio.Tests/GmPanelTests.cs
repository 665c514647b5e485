using DalvaRio.Launcher.Core.Services;

namespace DalvaRio.Tests;

/// <summary>
/// Starts the built stubs/GMPanel through StartDaemon; it listens on the panel's default port and
/// inherits this process's environment (its log level).
/// </summary>
public sealed class GmPanelFixture : IDisposable
{
    public const string Url = "http://127.0.0.1:5080";
    public static string Exe => Path.Combine(TestData.BuiltOutput("stubs/GMPanel"), OperatingSystem.IsWindows() ? "GMPanel.exe" : "GMPanel");

    public GmPanelFixture() => Start();

    public static void Start()
    {
        Environment.SetEnvironmentVariable("Logging__LogLevel__Default", "Warning");
        Assert.True(GmPanelService.StartDaemon(Exe));
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!ServerManagerService.TestTcpPort(5080, "127.0.0.1", 200))
        {
            Assert.True(DateTime.UtcNow < deadline, "stubs/GMPanel did not start.");
            Thread.Sleep(100);
        }
    }

    public void Dispose() => GmPanelService.StopDaemon();
}

[Collection("ProcessWide")]
public sealed class GmPanelTests : IClassFixture<GmPanelFixture>
{
    [Fact]
    public void DaemonIsSeenStoppedAndStartedAgain()
    {
        Assert.True(GmPanelService.IsDaemonProcessRunning());
        Assert.True(GmPanelService.StopDaemon());
        Assert.False(GmPanelService.IsDaemonProcessRunning());
        Assert.False(GmPanelService.StartDaemon(Path.Combine(Path.GetTempPath(), "no-such", "GMPanel.exe")));

        GmPanelFixture.Start();
        Assert.True(GmPanelService.IsDaemonProcessRunning());
    }

    [Fact]
    public async Task StatusIsReadOrReportedOffline()
    {
        var status = await GmPanelService.GetStatusAsync(GmPanelFixture.Url + "/");
        Assert.True(status.IsPanelOnline && status.ServerOnline && status.LoginOnline);
        Assert.Equal((1239, 1237, "Классика 1.0"), (status.GamePort, status.LoginPort, status.EraName));
        Assert.Equal(["Тестер", "Ремесленник"], status.Characters);

        var offline = await GmPanelService.GetStatusAsync($"http://127.0.0.1:{TestData.FreePort()}");
        Assert.False(offline.IsPanelOnline);
        Assert.Contains("не отвечает", offline.Message);
    }

    [Fact]
    public async Task CommandsAreCarriedOutAndAudited()
    {
        var item = GmPanelService.GetDefaultItemPresets().First(p => p.Id == 500);
        var place = GmPanelService.GetDefaultLocationPresets()[0];
        var give = await GmPanelService.GiveItemAsync(GmPanelFixture.Url, " Тестер ", item.Id, item.DefaultCount, 0);
        var move = await GmPanelService.TeleportAsync(GmPanelFixture.Url, "", place.X, place.Y, place.Z);
        var unknown = await GmPanelService.ExecuteCommandAsync(GmPanelFixture.Url, "Тестер", "/kick", "now");

        Assert.True(give.Success, give.Message);
        Assert.True(move.Success, move.Message);
        Assert.False(unknown.Success);
        Assert.Contains("kick", unknown.Message);

        var audit = await GmPanelService.GetAuditLogAsync(GmPanelFixture.Url, 3);
        Assert.Equal([("kick", false), ("move", true), ("item", true)], audit.Select(a => (a.Category, a.Success)));
        Assert.Equal(("Тестер", "item add Тестер 500 1000 0"), (audit[2].TargetCharacter, audit[2].Action));
        Assert.Equal("move self 8875.7 17696.6 112", audit[1].Action);
    }
}
