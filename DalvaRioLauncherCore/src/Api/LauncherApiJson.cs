using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DalvaRio.Launcher.Core.Api
{
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [JsonSerializable(typeof(LauncherServerStatus))]
    [JsonSerializable(typeof(LauncherNewsItem))]
    [JsonSerializable(typeof(List<LauncherNewsItem>))]
    [JsonSerializable(typeof(CharacterListRequest))]
    [JsonSerializable(typeof(LauncherCharacterDto))]
    [JsonSerializable(typeof(List<LauncherCharacterDto>))]
    [JsonSerializable(typeof(CharacterApiEnvelope))]
    internal partial class LauncherApiJson : JsonSerializerContext
    {
    }
}
