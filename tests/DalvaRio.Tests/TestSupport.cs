using System.Security.Cryptography;
using AAPacker;

namespace DalvaRio.Tests;

/// <summary>Tests that change process-wide state (environment variables, fixed ports) run here, one at a time.</summary>
[CollectionDefinition("ProcessWide", DisableParallelization = true)]
public sealed class ProcessWideCollection { }

public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("dalvario-test-").FullName;

    public string File(string relative, string? text = null)
    {
        var full = System.IO.Path.Combine(Path, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        if (text is not null) System.IO.File.WriteAllText(full, text);
        return full;
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch { }
    }
}

public static class TestData
{
    public static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    public static string Sha(string text) => Sha(System.Text.Encoding.UTF8.GetBytes(text));

    /// <summary>A manifest entry for a text file, downloaded from its own path.</summary>
    public static DalvaRio.Launcher.Core.Models.ManifestFile Entry(string path, string text)
        => new() { Path = path, Size = System.Text.Encoding.UTF8.GetByteCount(text), Sha256 = Sha(text), Url = path };

    /// <summary>Makes an archive on the AAPacker stand-in holding the given text entries.</summary>
    public static void MakePak(string path, params (string Entry, string Text)[] entries)
    {
        var pak = new AAPak();
        Assert.True(pak.NewPak(path), pak.LastError);
        foreach (var (entry, text) in entries)
        {
            using var data = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text));
            Assert.True(pak.AddFileFromStream(entry, data, DateTime.Now, DateTime.Now, false, out _), pak.LastError);
        }
        Assert.True(pak.SaveHeader(), pak.LastError);
        pak.ClosePak();
    }

    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!System.IO.File.Exists(System.IO.Path.Combine(dir.FullName, "DalvaRio.slnx"))) dir = dir.Parent!;
            return dir.FullName;
        }
    }

    /// <summary>The output of a built project beside this one, in the same configuration (bin/Debug/net10.0).</summary>
    public static string BuiltOutput(string projectDir)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        return System.IO.Path.Combine(RepoRoot, projectDir, "bin", dir.Parent!.Name, dir.Name);
    }

    public static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
