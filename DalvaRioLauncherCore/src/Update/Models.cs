using DalvaRio.Launcher.Core.Models;

namespace DalvaRio.Launcher.Core.Update;

/// <summary>The signed envelope as downloaded, before verification.</summary>
public sealed record ManifestPayload(byte[] Json, string SignatureBase64);

/// <summary>Granular progress reported while an update is applied.</summary>
public sealed record UpdateProgress(
    UpdateStage Stage,
    string? RelativePath,
    long BytesReceived,
    long TotalBytes,
    int FilesDone,
    int FilesTotal);
