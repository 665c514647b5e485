// Example: the launcher core joined the way the launcher does it, printing each result.
// AACLASSIC_SETTINGS_DIR points it at a settings folder (see the README).
using System.Text.Json;
using DalvaRio.Launcher.Core.Api;
using DalvaRio.Launcher.Core.Config;
using DalvaRio.Launcher.Core.Models;
using DalvaRio.Launcher.Core.Services;
using DalvaRio.Launcher.Core.Update;

// 1. Settings and the active server profile.
var settings = LauncherSettings.Load();
var profile = settings.GetOrCreateActiveProfile();
settings.ApplyProfile(profile);
Console.WriteLine($"Профиль: {profile.Name} — {profile.ServerHost}:{profile.LoginPort}, сайт {settings.WebsiteUrl}");

// 2. The profile's website: server status and news.
if (settings.TryGetWebsiteUri() is { } website)
{
    using var api = new LauncherApiClient(website);
    var status = await api.GetStatusAsync();
    Console.WriteLine(status is null
        ? "Статус сервера: сайт недоступен."
        : $"Статус сервера: вход {(status.LoginOnline ? "онлайн" : "офлайн")}, игра {(status.GameOnline ? "онлайн" : "офлайн")}, эпоха {status.Era}, релиз {status.Release}");
    foreach (var news in await api.GetNewsAsync(3))
        Console.WriteLine($"Новость {news.PublishedAt:yyyy-MM-dd}: {news.Title} — {news.Summary}");
}

// 3. The game folder and the DirectX libraries it needs.
var validation = ClientInstallationService.ValidateClient(settings.GameInstallPath);
Console.WriteLine($"Клиент: {validation.State}, ревизия {(validation.DetectedRevision is "" ? "—" : validation.DetectedRevision)}");
foreach (var issue in validation.Issues) Console.WriteLine("  - " + issue);
var directX = GameDependencyCheck.Check(Path.Combine(settings.GameInstallPath, "bin32"));
Console.WriteLine(directX.IsOk ? "DirectX: всё на месте." : "DirectX: не найдены " + string.Join(", ", directX.MissingDirectX));

// 4. The update manifest: only a verified manifest is validated and checked against the client.
if (settings.TryGetUpdateBaseUri() is { } updates)
{
    try
    {
        using var source = new HttpUpdateSource(updates, allowInsecureHttp: settings.AllowInsecureUpdates);
        var payload = await source.FetchManifestAsync(CancellationToken.None);
        var verified = ManifestSignature.Verify(payload.Json, payload.SignatureBase64);
        Console.WriteLine(verified ? "Подпись манифеста: верна." : "Подпись манифеста: недействительна — манифест отклонён.");
        if (verified)
        {
            var manifest = JsonSerializer.Deserialize(payload.Json, LauncherJsonContext.Default.LauncherManifest);
            var verdict = ManifestValidator.Validate(manifest);
            foreach (var error in verdict.Errors) Console.WriteLine("  - " + error);
            if (verdict.IsValid)
            {
                var report = await IntegrityCheckService.CheckClientAsync(settings.GameInstallPath, manifest!, IntegrityCheckMode.Fast);
                Console.WriteLine($"Проверка файлов: {report.ValidFiles} целы, {report.MissingFiles} отсутствуют, {report.CorruptedFiles} повреждены.");
            }
        }
    }
    catch (Exception ex) when (ex is HttpRequestException or ArgumentException or JsonException)
    {
        Console.WriteLine("Манифест обновлений недоступен: " + ex.Message);
    }
}
