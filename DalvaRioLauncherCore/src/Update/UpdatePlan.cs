/*
 * Holds the result of comparing a manifest with the disk: one PlannedFile per entry, with its
 * target path, a download flag, an optional problem and an optional pak patch. It also offers
 * filtered views over those entries and the result of applying an update.
 */
using DalvaRio.Launcher.Core.Models;

namespace DalvaRio.Launcher.Core.Update;

public sealed record PlannedFile(
    ManifestFile File,
    string AbsolutePath,
    bool NeedsDownload,
    string? Problem,
    PakPatch? Pak = null);

public sealed class UpdatePlan
{
    public required LauncherManifest Manifest { get; init; }
    public required List<PlannedFile> Files { get; init; }

    public IEnumerable<PlannedFile> Downloads => Files.Where(f => f.NeedsDownload);
    /// <summary>
    /// The two flags are independent, so an entry can appear in both Downloads and Problems.
    /// </summary>
    public IEnumerable<PlannedFile> Problems => Files.Where(f => f.Problem != null);
    /// <summary>Manifest has no entries.</summary>
    public bool IsEmpty => Files.Count == 0;
    /// <summary>Manifest has entries and every one of them is already good on disk.</summary>
    public bool IsUpToDate => Files.Count > 0 && Files.All(f => !f.NeedsDownload && f.Problem == null);
}

public sealed class UpdateResult
{
    public bool Success { get; init; }
    public string? Error { get; init; }
    public bool RolledBack { get; init; }
    public List<string> ReplacedFiles { get; init; } = [];
}
