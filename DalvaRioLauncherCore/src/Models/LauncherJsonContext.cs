using System.Text.Json.Serialization;
using DalvaRio.Launcher.Core.Config;
using DalvaRio.Launcher.Core.Update;

namespace DalvaRio.Launcher.Core.Models;

/// <summary>
/// Source-generated JSON metadata for the launcher's own files (settings.json, release.json) and
/// for the update manifest the server publishes.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = true)]
[JsonSerializable(typeof(LauncherSettings))]
[JsonSerializable(typeof(ReleaseState))]
[JsonSerializable(typeof(LauncherManifest))]
public partial class LauncherJsonContext : JsonSerializerContext
{
}
