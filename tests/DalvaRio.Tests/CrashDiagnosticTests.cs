using DalvaRio.Launcher.Core.Diagnostics;

namespace DalvaRio.Tests;

public sealed class CrashDiagnosticTests
{
    private const string GracefulLine = "Client will disconnect; cause=3 desc=graceful exit";

    [Theory]
    [InlineData(0, 2, false, false, true)]      // any exit within five seconds
    [InlineData(0, 600, false, false, false)]   // exit 0
    [InlineData(-1, 30, true, false, false)]    // -1 with the graceful line
    [InlineData(-1, 30, false, false, true)]    // -1, short session, no graceful line
    [InlineData(-1, 120, false, false, false)]  // -1 after a long session
    [InlineData(0, 600, false, true, true)]     // a fault event for the process
    [InlineData(null, 600, false, false, false)] // unknown exit code
    [InlineData(1, 600, false, false, true)]
    public void IsCrashRules(int? exitCode, int seconds, bool graceful, bool faultEvent, bool crash)
        => Assert.Equal(crash, ClientCrashDiagnostic.IsCrash(exitCode, TimeSpan.FromSeconds(seconds), graceful, faultEvent));

    [Fact]
    public void EventHelpersParseAndWiden()
    {
        Assert.True(ClientCrashDiagnostic.LogShowsGracefulExit("x\n" + GracefulLine.ToUpperInvariant()));
        Assert.False(ClientCrashDiagnostic.LogShowsGracefulExit("Client will disconnect; cause=3 desc=timeout"));
        Assert.Equal(6700, ClientCrashDiagnostic.ParseEventProcessId(" 0x1A2C "));
        Assert.Equal(123, ClientCrashDiagnostic.ParseEventProcessId("123"));
        Assert.Null(ClientCrashDiagnostic.ParseEventProcessId("0xZZ"));
        Assert.Null(ClientCrashDiagnostic.ParseEventProcessId(""));
        Assert.InRange(ClientCrashDiagnostic.EventWindowMs(DateTime.UtcNow.AddSeconds(-120)), 130_000, 131_000);
        Assert.Equal(60_000, ClientCrashDiagnostic.EventWindowMs(DateTime.UtcNow));
    }

    [Fact]
    public void InspectReportsDumpLogTailAndVerdict()
    {
        using var client = new TempDir();
        var exe = client.File("bin32/archeage.exe", "exe");
        var dump = client.File("bin32/archeage_crash.dmp", "dump");
        client.File("bin32/archeage.log", string.Join("\n", Enumerable.Range(1, 50).Select(i => $"line {i}")));

        var crash = ClientCrashDiagnostic.Inspect(exe, unchecked((int)0xC0000005), TimeSpan.FromMinutes(3), 42, DateTime.UtcNow.AddMinutes(-3));

        Assert.True(crash.CrashDetected);
        Assert.Equal(dump, crash.DumpFilePath);
        Assert.Contains("line 50", crash.ClientLogTail);
        Assert.DoesNotContain("line 10\n", crash.ClientLogTail);
        Assert.Contains("Access Violation", crash.Recommendation);
        Assert.Contains(dump, crash.Summary);

        File.AppendAllText(Path.Combine(client.Path, "bin32", "archeage.log"), "\n" + GracefulLine);
        var quit = ClientCrashDiagnostic.Inspect(exe, -1, TimeSpan.FromSeconds(20));
        Assert.False(quit.CrashDetected);
        Assert.Contains("игрок вышел", quit.Recommendation);
    }
}
