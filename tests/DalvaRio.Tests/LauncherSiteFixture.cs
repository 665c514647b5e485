using System.Diagnostics;
using DalvaRio.Launcher.Core.Services;

namespace DalvaRio.Tests;

/// <summary>Starts the built stubs/LauncherSite on a free loopback port over a copy of its sample data.</summary>
public sealed class LauncherSiteFixture : IDisposable
{
    private readonly Process _process;

    public TempDir Data { get; } = new();
    public string Url { get; }

    public LauncherSiteFixture()
    {
        foreach (var file in Directory.GetFiles(Path.Combine(TestData.RepoRoot, "stubs", "LauncherSite", "data")))
            File.Copy(file, Path.Combine(Data.Path, Path.GetFileName(file)));
        var port = TestData.FreePort();
        Url = $"http://127.0.0.1:{port}";
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { Path.Combine(TestData.BuiltOutput("stubs/LauncherSite"), "LauncherSite.dll"), "--urls", Url, "--data", Data.Path })
            start.ArgumentList.Add(arg);
        _process = Process.Start(start)!;
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!ServerManagerService.TestTcpPort(port, "127.0.0.1", 200))
        {
            if (_process.HasExited || DateTime.UtcNow > deadline) throw new InvalidOperationException("stubs/LauncherSite did not start.");
            Thread.Sleep(100);
        }
    }

    public string Put(string relative, string text) => Data.File(relative, text);

    public void Dispose()
    {
        try { _process.Kill(entireProcessTree: true); _process.WaitForExit(5000); } catch { }
        _process.Dispose();
        Data.Dispose();
    }
}

[CollectionDefinition("LauncherSite")]
public sealed class LauncherSiteCollection : ICollectionFixture<LauncherSiteFixture> { }
