using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DalvaRio.Launcher.Core.Api
{
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [JsonSerializable(typeof(global::DalvaRio.Launcher.Core.Api.LauncherServerStatus))]
    [JsonSerializable(typeof(global::DalvaRio.Launcher.Core.Api.LauncherNewsItem))]
    [JsonSerializable(typeof(global::System.Collections.Generic.List<global::DalvaRio.Launcher.Core.Api.LauncherNewsItem>))]
    [JsonSerializable(typeof(global::DalvaRio.Launcher.Core.Api.CharacterListRequest))]
    [JsonSerializable(typeof(global::DalvaRio.Launcher.Core.Api.LauncherCharacterDto))]
    [JsonSerializable(typeof(global::System.Collections.Generic.List<global::DalvaRio.Launcher.Core.Api.LauncherCharacterDto>))]
    [JsonSerializable(typeof(global::DalvaRio.Launcher.Core.Api.CharacterApiEnvelope))]
    internal partial class LauncherApiJson : JsonSerializerContext
    {
    }
}
