/*
 * Contract for fetching an update manifest and downloading its files, plus stage values for update
 * progress.
 */
using DalvaRio.Launcher.Core.Models;

namespace DalvaRio.Launcher.Core.Update;

public interface IUpdateSource
{
    Task<ManifestPayload> FetchManifestAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Progress is reported as long values through the given IProgress.
    /// </summary>
    Task DownloadFileAsync(ManifestFile file, string destinationPath, IProgress<long> progress,
        CancellationToken cancellationToken);
}

public enum UpdateStage
{
    Checking,
    Downloading,
    Verifying,
    Replacing,
    Completed,
    RollingBack
}
