// STAND-IN for the GM panel program, which can't be had here. It answers the launcher's
// GmPanelService on http://127.0.0.1:5080 (unless --urls says otherwise):
//   GET  api/server/status     -> the panel state from status.json in the data folder
//   POST api/server/command    -> checks `item add <target> <itemId> <count> <grade>` and
//                                 `move <target> <x> <y> <z>`; anything else is refused with 400
//   GET  api/audit?limit=N     -> the newest N audit entries (every command, good or bad)
// The data folder is data/ beside the executable unless --data names another. It commands no game
// server: a good command is only checked and recorded.
using System.Globalization;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5080");
var dataDir = Path.GetFullPath(builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data"));
var app = builder.Build();
var audit = new List<AuditEntry>();

app.MapGet("/api/server/status", () => Results.File(Path.Combine(dataDir, "status.json"), "application/json"));

app.MapPost("/api/server/command", (CommandRequest request) =>
{
    var (success, message, items) = Check(request);
    lock (audit)
    {
        audit.Add(new AuditEntry(success, Guid.NewGuid().ToString("N")[..12], DateTime.UtcNow.ToString("o"), "GM",
            request.Character, request.Command, $"{request.Command} {request.Arguments}", items, message));
    }
    return Results.Json(new { success, message }, statusCode: success ? 200 : 400);
});

app.MapGet("/api/audit", (int? limit) =>
{
    lock (audit) return Results.Json(audit.AsEnumerable().Reverse().Take(Math.Max(0, limit ?? 30)).ToList());
});

app.Run();

static (bool Success, string Message, string Items) Check(CommandRequest request)
{
    var args = (request.Arguments ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
    var inv = CultureInfo.InvariantCulture;
    switch (request.Command)
    {
        case "item" when args.Length == 5 && args[0] == "add"
            && long.TryParse(args[2], NumberStyles.Integer, inv, out var itemId)
            && int.TryParse(args[3], NumberStyles.Integer, inv, out var count)
            && int.TryParse(args[4], NumberStyles.Integer, inv, out var grade):
            return (true, $"Выдано {args[1]}: предмет {itemId} × {count} (грейд {grade}).", $"{itemId} × {count}");
        case "move" when args.Length == 4
            && float.TryParse(args[1], NumberStyles.Float, inv, out var x)
            && float.TryParse(args[2], NumberStyles.Float, inv, out var y)
            && float.TryParse(args[3], NumberStyles.Float, inv, out var z):
            return (true, $"{args[0]} перемещён в ({x.ToString(inv)}, {y.ToString(inv)}, {z.ToString(inv)}).", "");
        case "item" or "move":
            return (false, $"Неверные аргументы команды '{request.Command}': '{request.Arguments}'.", "");
        default:
            return (false, $"Неизвестная команда '{request.Command}'.", "");
    }
}

record CommandRequest(string Character, string Command, string? Arguments);

record AuditEntry(bool Success, string Id, string TimestampUtc, string GmActor, string TargetCharacter,
    string Category, string Action, string ItemsSummary, string Message);
