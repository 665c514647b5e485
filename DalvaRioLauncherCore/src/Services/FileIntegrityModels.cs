/*
 * Holds the results of a file-integrity check. FileCheckItem pairs the expected size and SHA-256
 * of one file, optionally with a pak path and entry, with the measured values and a status.
 * IntegrityCheckReport gathers totals and the problem items into a report that can be exported as
 * indented JSON.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace DalvaRio.Launcher.Core.Services;

public sealed class FileCheckItem
{
    public required string RelativePath { get; set; }
    public required long ExpectedSize { get; set; }
    public long ActualSize { get; set; }
    public required string ExpectedSha256 { get; set; }
    public string ActualSha256 { get; set; } = "";
    public bool Exists { get; set; }
    public bool Matches { get; set; }
    public string StatusMessage { get; set; } = "";
    public string? PakPath { get; set; }
    public string? PakEntry { get; set; }
}

public sealed class IntegrityCheckReport
{
    public IntegrityCheckMode Mode { get; set; }
    public int TotalFiles { get; set; }
    public int CheckedFiles { get; set; }
    public int ValidFiles { get; set; }
    public int CorruptedFiles { get; set; }
    public int MissingFiles { get; set; }
    public List<FileCheckItem> Problems { get; } = [];

    /// <summary>
    /// Only CorruptedFiles and MissingFiles decide health, so CheckedFiles or ValidFiles falling
    /// short of TotalFiles still counts as healthy.
    /// </summary>
    public bool IsHealthy => CorruptedFiles == 0 && MissingFiles == 0;

    public string ToJson()
    {
        // The JSON leaves out CheckedFiles, plus each problem's Exists, Matches, PakPath and
        // PakEntry. Mode is written as its enum name rather than a number.
        return JsonSerializer.Serialize(new
        {
            Mode = Mode.ToString(),
            TotalFiles,
            ValidFiles,
            CorruptedFiles,
            MissingFiles,
            IsHealthy,
            Problems = Problems.Select(p => new
            {
                p.RelativePath,
                p.StatusMessage,
                p.ExpectedSize,
                p.ActualSize,
                p.ExpectedSha256,
                p.ActualSha256
            })
        }, new JsonSerializerOptions { WriteIndented = true });
    }
}
