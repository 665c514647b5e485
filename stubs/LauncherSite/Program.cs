// STAND-IN for the launcher's website and update server, which can't be had here. It serves, from
// one data folder (--data, default ./data), what the launcher core asks for:
//   GET  api/launcher/status          -> status.json
//   GET  api/launcher/news?count=N    -> the first N posts of news.json
//   POST api/launcher/characters      -> that account's characters from accounts.json, else 401
//   POST api/diagnostics/upload       -> stores the report under uploads/<ticket>/, answers the ticket
//   GET  anything else                -> the file at that path (Range requests honoured), else 404
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.StaticFiles;

var builder = WebApplication.CreateBuilder(args);
var dataDir = Path.GetFullPath(builder.Configuration["data"] ?? Path.Combine(builder.Environment.ContentRootPath, "data"));
var app = builder.Build();
var contentTypes = new FileExtensionContentTypeProvider();
var readable = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

app.MapGet("/api/launcher/status", () => Results.File(Path.Combine(dataDir, "status.json"), "application/json"));

app.MapGet("/api/launcher/news", (int? count) =>
{
    var posts = JsonSerializer.Deserialize<List<JsonElement>>(File.ReadAllText(Path.Combine(dataDir, "news.json"))) ?? [];
    return Results.Json(posts.Take(Math.Max(0, count ?? 5)));
});

app.MapPost("/api/launcher/characters", (Login login) =>
{
    var accounts = JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(Path.Combine(dataDir, "accounts.json")), JsonSerializerOptions.Web) ?? [];
    var account = accounts.FirstOrDefault(a =>
        string.Equals(a.Username, login.Username, StringComparison.OrdinalIgnoreCase) && a.Password == login.Password);
    return account is null ? Results.Unauthorized() : Results.Json(new { characters = account.Characters });
});

app.MapPost("/api/diagnostics/upload", async (HttpRequest request) =>
{
    var form = request.HasFormContentType ? await request.ReadFormAsync() : null;
    var report = form?.Files["report"];
    if (form is null || report is null) return Results.BadRequest(new { message = "Файл отчёта не передан." });

    var ticketId = "SRV-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
    var dir = Path.Combine(dataDir, "uploads", ticketId);
    Directory.CreateDirectory(dir);
    var fileName = Path.GetFileName(report.FileName);
    await using (var file = File.Create(Path.Combine(dir, string.IsNullOrEmpty(fileName) ? "report.zip" : fileName)))
        await report.CopyToAsync(file);
    var fields = form.Keys.ToDictionary(k => k, k => form[k].ToString());
    await File.WriteAllTextAsync(Path.Combine(dir, "fields.json"), JsonSerializer.Serialize(fields, readable));
    return Results.Json(new { ticketId, message = $"Отчёт принят, номер обращения {ticketId}." });
});

app.MapGet("/{**path}", (string path) =>
{
    var full = Path.GetFullPath(Path.Combine(dataDir, path));
    if (!full.StartsWith(dataDir + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(full))
        return Results.NotFound();
    if (!contentTypes.TryGetContentType(full, out var contentType)) contentType = "application/octet-stream";
    return Results.File(full, contentType, enableRangeProcessing: true);
});

app.Run();

record Login(string Username, string Password);

record Account(string Username, string Password, List<JsonElement> Characters);
