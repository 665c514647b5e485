/*
 * Plain data holders for the launcher's own update. LauncherReleaseInfo describes a published
 * launcher package: version, archive name, SHA-256, size, download address and whether it is
 * mandatory. LauncherUpdateProgress is an init-only progress snapshot with byte counts, rate,
 * phase and status text.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace DalvaRio.Launcher.Core.Services;

public sealed class LauncherReleaseInfo
{
    public string Version { get; set; } = "";
    public string File { get; set; } = "DalvaRioLauncher.zip";
    public string Sha256 { get; set; } = "";
    public long SizeBytes { get; set; }
    public string BuiltAt { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public bool Mandatory { get; set; }
}

public sealed class LauncherUpdateProgress
{
    public double Percent { get; init; }
    public long DownloadedBytes { get; init; }
    public long TotalBytes { get; init; }
    public double BytesPerSecond { get; init; }
    public string Phase { get; init; } = "";
    public string StatusMessage { get; init; } = "";
}
