using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using DalvaRio.Launcher.Core.Launch;
using DalvaRio.Launcher.Core.Security;
using DalvaRio.Launcher.Core.Services;
using DalvaRio.Launcher.Core.Update;

namespace DalvaRio.Tests;

public sealed class LocalMachineTests
{
    [Fact]
    public async Task ServerControlReportsPlayerModeOffTheOwnersMachine()
    {
        var status = await ServerManagerService.CheckStatusAsync();
        Assert.False(status.IsOwnerMachine || status.IsRunning);
        Assert.Equal("Режим игрока (удалённый сервер)", status.Message);
        Assert.True(await ServerManagerService.EnsureServerRunningAsync());
    }

    [Fact]
    public void TcpPortTestSeesListeningAndClosedPorts()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        Assert.True(ServerManagerService.TestTcpPort(port));
        listener.Stop();
        Assert.False(ServerManagerService.TestTcpPort(port));
    }

    [Fact]
    public void ClientIsRunningWhileArcheageRunsFromTheFolder()
    {
        using var client = new TempDir();
        var exe = client.File("bin32/archeage");
        File.Copy("/bin/sleep", exe, overwrite: true);
        using var process = Process.Start(exe, "30");
        try
        {
            Assert.True(UpdateService.IsClientRunning(client.Path));
            Assert.False(UpdateService.IsClientRunning(client.Path + "-other"));
        }
        finally
        {
            process.Kill();
            process.WaitForExit();
        }
        Assert.False(UpdateService.IsClientRunning(client.Path));
    }

    [Fact]
    public void PakJournalsLiveInAProtectedFolderOfTheirOwn()
    {
        var root = Path.Combine(Path.GetTempPath(), "client");
        var first = UpdateService.GetPakJournalDir(root, Path.Combine(root, "game_pak"));
        var second = UpdateService.GetPakJournalDir(root, Path.Combine(root, "paks", "game_pak"));

        Assert.NotEqual(first, second);
        Assert.True(PathGuard.IsProtectedUserPath(Path.GetRelativePath(root, first)));
        Assert.True(PathGuard.IsProtectedUserPath(Path.GetRelativePath(root, second)));
    }

    [Fact]
    public async Task TssGuardRulesAndItsStopWhereKernel32IsMissing()
    {
        Assert.False(ClientTssSizeGuard.NeedsReset(256));
        Assert.True(ClientTssSizeGuard.NeedsReset(0x101));
        Assert.True(ClientTssSizeGuard.IsExpectedWriter(0x1000_0000 + ClientTssSizeGuard.WriterVtableRva, 0x1000_0000));
        Assert.False(ClientTssSizeGuard.IsExpectedWriter(ClientTssSizeGuard.WriterVtableRva, 0));
        Assert.False(ClientTssSizeGuard.IsExpectedWriter(0x1000_0000, 0x1000_0000));

        var log = new List<string>();
        await ClientTssSizeGuard.RunAsync(Environment.ProcessId, log.Add);
        Assert.StartsWith("[ЗАЩИТА] Защита от вылета остановлена", Assert.Single(log));
    }
}

[Collection("ProcessWide")]
public sealed class CredentialVaultTests
{
    [Fact]
    public void SavingWithoutStaySignedInRemovesTheSession()
    {
        using var dir = new TempDir();
        Environment.SetEnvironmentVariable("AACLASSIC_SETTINGS_DIR", dir.Path);
        try
        {
            var session = dir.File("session.dat", "old encrypted session");
            Assert.True(CredentialVault.HasSavedSession());

            CredentialVault.SaveSession("tester", "secret", staySignedIn: false);

            Assert.False(File.Exists(session));
            Assert.False(CredentialVault.TryLoadSession(out _, out _));
        }
        finally { Environment.SetEnvironmentVariable("AACLASSIC_SETTINGS_DIR", null); }
    }
}
