using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DalvaRio.Launcher.Core.Models
{
    /// <summary>
    /// Files and PakPatches default to empty lists, so a manifest that omits them reads as having
    /// nothing to update.
    /// </summary>
    public sealed class LauncherManifest
    {
        public int Schema { get; set; } = 1;
        public string Product { get; set; } = "";
        public string Release { get; set; } = "";
        public string? DisplayVersion { get; set; }
        public string Era { get; set; } = "";
        public string Channel { get; set; } = "";
        public string ClientRevision { get; set; } = "";
        public string MinLauncherVersion { get; set; } = "1.0.0";
        public DateTimeOffset GeneratedAt { get; set; }
        public List<ManifestFile> Files { get; set; } = new();
        public List<PakPatch> PakPatches { get; set; } = new();

        /// <summary>
        /// UI/log name; prefers <see cref="DisplayVersion"/>, falls back to <see cref="Release"/>.
        /// </summary>
        [JsonIgnore]
        public string DisplayName
        {
            get
            {
                // A whitespace-only DisplayVersion counts as absent. Release is returned as is,
                // untrimmed and possibly empty.
                if (!string.IsNullOrWhiteSpace(DisplayVersion))
                    return DisplayVersion.Trim();
                return Release;
            }
        }
    }

    /// <summary>
    /// A pak file edit streamed to the player as a small overlay file. Mirrors the file's pak entry
    /// metadata (Size, Sha256) so the generic file downloader and verifier apply unchanged.
    /// </summary>
    public sealed class PakPatch
    {
        /// <summary>Archive the file belongs to.</summary>
        public string Pak { get; set; } = "";

        /// <summary>Virtual path inside that archive, e.g. config/misc.xml.</summary>
        public string Path { get; set; } = "";
        public long Size { get; set; }
        public string Sha256 { get; set; } = "";
        public string? Url { get; set; }

        /// <summary>Manifest-file key in the form Pak!Path.</summary>
        [JsonIgnore]
        public string Key => $"{Pak}!{Path}";

        /// <summary>Lift into the descriptor shape the generic file downloader/verifier consumes.</summary>
        public ManifestFile ToDownload() => new ManifestFile
        {
            Path = Key,
            Size = Size,
            Sha256 = Sha256,
            Url = Url,
        };
    }

    public sealed class ManifestFile
    {
        public string Path { get; set; } = "";
        public long Size { get; set; }
        public string Sha256 { get; set; } = "";
        public string? Url { get; set; }
    }

    /// <summary>
    /// Collects every failure instead of stopping at the first one. The manifest is valid exactly
    /// when no Fail call was made.
    /// </summary>
    public sealed class ManifestVerification
    {
        public List<string> Errors { get; } = new();
        public bool IsValid => Errors.Count == 0;

        public void Fail(string message) => Errors.Add(message);
    }

    /// <summary>
    /// Fixed identity values for this launcher build, counterparts of the manifest's Product,
    /// Channel, Era, ClientRevision and MinLauncherVersion fields.
    /// </summary>
    public static class LauncherProduct
    {
        public const string Name = "DalvaRioRU";
        public const string Channel = "classic";
        public const string Era = "1.0";
        public const string ClientRevision = "208022";
        public static readonly Version MinimumSupportedLauncher = new(1, 0, 0);
    }
}
