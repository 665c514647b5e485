/*
 * Reads launcher data from the website's JSON API: server status, a news list of limited length,
 * and a character list fetched by posting a username and password. Each response shape is a small
 * DTO whose JsonPropertyName attributes fix the camelCase wire names. LauncherApiClient gives its
 * base address a trailing slash so relative request paths resolve beneath it. Every call turns
 * HTTP errors, cancellations or timeouts, and malformed JSON into null or an empty list instead of
 * throwing. The client disposes its HttpClient only when it created that client itself.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace DalvaRio.Launcher.Core.Api;

public sealed class LauncherServerStatus
{
    [JsonPropertyName("loginOnline")]
    public bool LoginOnline { get; set; }

    [JsonPropertyName("gameOnline")]
    public bool GameOnline { get; set; }

    [JsonPropertyName("era")]
    public string Era { get; set; } = "";

    [JsonPropertyName("levelCap")]
    public int LevelCap { get; set; }

    [JsonPropertyName("equipmentCap")]
    public string EquipmentCap { get; set; } = "";

    [JsonPropertyName("serverVersion")]
    public string ServerVersion { get; set; } = "";

    [JsonPropertyName("clientRevision")]
    public string ClientRevision { get; set; } = "";

    [JsonPropertyName("release")]
    public string Release { get; set; } = "";

    [JsonPropertyName("registeredAccounts")]
    public int RegisteredAccounts { get; set; }

    [JsonPropertyName("checkedAt")]
    public DateTimeOffset CheckedAt { get; set; }

    [JsonPropertyName("discordUrl")]
    public string DiscordUrl { get; set; } = "";
}

public sealed class LauncherNewsItem
{
    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("summary")]
    public string Summary { get; set; } = "";

    [JsonPropertyName("url")]
    public string Url { get; set; } = "";

    [JsonPropertyName("publishedAt")]
    public DateTimeOffset PublishedAt { get; set; }
}

public sealed class CharacterListRequest
{
    [JsonPropertyName("username")]
    public string Username { get; set; } = "";

    [JsonPropertyName("password")]
    public string Password { get; set; } = "";
}

public sealed class LauncherCharacterDto
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("level")]
    public int Level { get; set; }
}

/// <summary>
/// The characters endpoint wraps its list in an object, so the list is read from the "characters"
/// member; a body without that member leaves the empty default list.
/// </summary>
public sealed class CharacterApiEnvelope
{
    [JsonPropertyName("characters")]
    public List<LauncherCharacterDto> Characters { get; set; } = new();
}

public sealed class LauncherApiClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly bool _ownsHttpClient;

    /// <summary>
    /// A caller-supplied HttpClient has its BaseAddress overwritten here, so it must not have sent
    /// any request yet, because HttpClient rejects BaseAddress changes after its first request.
    /// </summary>
    public LauncherApiClient(Uri websiteBaseUri, HttpClient? httpClient = null)
    {
        // A timeout on the client this constructor creates surfaces as TaskCanceledException,
        // which each method below catches and turns into an empty result.
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
        _ownsHttpClient = httpClient is null;
        // Relative URIs replace the last path segment of a base that lacks a trailing slash, so
        // ".../launcher" becomes ".../launcher/" and "api/launcher/status" then resolves under it.
        _http.BaseAddress = websiteBaseUri.AbsoluteUri.EndsWith('/')
            ? websiteBaseUri
            : new Uri(websiteBaseUri.AbsoluteUri + "/");
    }

    public async Task<LauncherServerStatus?> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Yields null both on failure and when the body is the JSON literal null.
            return await _http.GetFromJsonAsync("api/launcher/status", LauncherApiJson.Default.LauncherServerStatus, cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    public async Task<IReadOnlyList<LauncherNewsItem>> GetNewsAsync(int count = 5, CancellationToken cancellationToken = default)
    {
        try
        {
            // Keeps the query within the range 1 to 20, so a request for 0 asks for 1 item and a
            // request for 50 asks for 20.
            var c = Math.Clamp(count, 1, 20);
            return await _http.GetFromJsonAsync($"api/launcher/news?count={c}", LauncherApiJson.Default.ListLauncherNewsItem, cancellationToken)
                   ?? new List<LauncherNewsItem>();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            return Array.Empty<LauncherNewsItem>();
        }
    }

    public async Task<IReadOnlyList<LauncherCharacterDto>> GetCharactersAsync(string username, string password, CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new CharacterListRequest { Username = username, Password = password };
            
            var response = await _http.PostAsJsonAsync("api/launcher/characters", request, LauncherApiJson.Default.CharacterListRequest, cancellationToken);
            // Any non-2xx status returns the same empty list as an account with no characters, so
            // callers cannot tell the two apart.
            if (!response.IsSuccessStatusCode)
            {
                return Array.Empty<LauncherCharacterDto>();
            }

            var envelope = await response.Content.ReadFromJsonAsync(LauncherApiJson.Default.CharacterApiEnvelope, cancellationToken);
            // A JSON null body or a null "characters" value both fall back to an empty list.
            return envelope?.Characters ?? new List<LauncherCharacterDto>();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            return Array.Empty<LauncherCharacterDto>();
        }
    }

    public void Dispose()
    {
        // An injected client belongs to its caller and stays open.
        if (_ownsHttpClient)
        {
            _http.Dispose();
        }
    }
}
