using DalvaRio.Launcher.Core.Config;
using DalvaRio.Launcher.Core.Services;

namespace DalvaRio.Tests;

[Collection("ProcessWide")]
public sealed class ClientTests : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("AACLASSIC_SETTINGS_DIR", null);
        _dir.Dispose();
    }

    /// <summary>A client folder: bin32/archeage.exe, cryaction.dll and a sparse game_pak of the given size.</summary>
    private string MakeClient(string name, long exeSize = 150 * 1024, long? pakSize = 5L << 30)
    {
        var root = Path.Combine(_dir.Path, name);
        using (var exe = File.Create(_dir.File($"{name}/bin32/archeage.exe"))) exe.SetLength(exeSize);
        _dir.File($"{name}/bin32/cryaction.dll", "dll");
        if (pakSize is { } size)
            using (var pak = File.Create(Path.Combine(root, "game_pak"))) pak.SetLength(size);
        return root;
    }

    [Fact]
    public void ValidationSortsClientsByState()
    {
        var ready = ClientInstallationService.ValidateClient(MakeClient("ready"));
        Assert.Equal(ClientStatusState.Ready, ready.State);
        Assert.True(ready.IsValid);
        Assert.Equal(5L << 30, ready.GamePakSizeBytes);
        Assert.Empty(ready.Issues);

        Assert.Equal(ClientStatusState.Corrupted, ClientInstallationService.ValidateClient(MakeClient("small-exe", exeSize: 1000)).State);
        Assert.Equal(ClientStatusState.InvalidPath, ClientInstallationService.ValidateClient(MakeClient("no-pak", pakSize: null)).State);
        Assert.Equal(ClientStatusState.Corrupted, ClientInstallationService.ValidateClient(MakeClient("small-pak", pakSize: 1L << 30)).State);
        Assert.Equal(ClientStatusState.InvalidPath, ClientInstallationService.ValidateClient(Directory.CreateDirectory(Path.Combine(_dir.Path, "empty")).FullName).State);
        Assert.Equal(ClientStatusState.NotInstalled, ClientInstallationService.ValidateClient(Path.Combine(_dir.Path, "none")).State);
        Assert.Equal(ClientStatusState.NotInstalled, ClientInstallationService.ValidateClient(" ").State);
    }

    [Fact]
    public void DetectionFindsTheSavedFolder()
    {
        Environment.SetEnvironmentVariable("AACLASSIC_SETTINGS_DIR", _dir.File("settings"));
        var root = MakeClient("saved", pakSize: null);
        new LauncherSettings { GameInstallPath = root }.Save();

        Assert.Contains(root, ClientInstallationService.DetectInstalledClients());
    }

    [Fact]
    public void DirectXCheckListsMissingDllsAndCountsTheClientFolder()
    {
        var system = Path.GetDirectoryName(_dir.File("system/d3dx9_42.dll", ""))!;
        var bin32 = Path.GetDirectoryName(_dir.File("bin32/xinput1_3.dll", ""))!;

        Assert.Equal(["d3dx11_42.dll", "d3dcompiler_42.dll"], GameDependencyCheck.Check(bin32, system).MissingDirectX);
        Assert.Equal(["d3dx11_42.dll", "d3dcompiler_42.dll", "xinput1_3.dll"], GameDependencyCheck.Check(null, system).MissingDirectX);
    }
}
